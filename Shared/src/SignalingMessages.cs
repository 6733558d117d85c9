/*
 * Declares the signaling message records that are serialized with System.Text.Json. Each record
 * has a Kind property set to its own fixed tag, and that tag is serialized along with the message
 * data. Properties marked JsonIgnore are computed only for display and are left out of the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared;

public sealed record SessionEndMessage(
    string Reason,
    string? ReasonKey = null,
    Dictionary<string, string>? ReasonArgs = null)
{
    public string Kind { get; init; } = "session-end";

    /// <summary>
    /// Copies the text, key and arguments of a LocalizedText into the message, so Display can later
    /// pass all three to LocalizedText.Show.
    /// </summary>
    public static SessionEndMessage Of(LocalizedText reason) => new(reason.Text, reason.Key, reason.Args);

    [JsonIgnore]
    public string Display => LocalizedText.Show(ReasonKey, ReasonArgs, Reason);
}

public sealed record PingMessage(long Ticks)
{
    public string Kind { get; init; } = "ping";
}

public sealed record PeerListRequestMessage
{
    public string Kind { get; init; } = "peer-list-request";
}

public sealed record PeerListItem(string Id, string Name, bool RequiresPassword, bool Busy)
{
    [JsonIgnore]
    public string DisplayId => Format.PeerId(Id);

    [JsonIgnore]
    public string AccessText => L.T(RequiresPassword ? "peer.withPassword" : "peer.noPassword");

    [JsonIgnore]
    public string StateText => L.T(Busy ? "peer.busy" : "peer.free");
}

/// <summary>
/// If a peer list response omits ListDisabled, the constructor default makes it false.
/// </summary>
public sealed record PeerListResponseMessage(IReadOnlyList<PeerListItem> Peers, bool ListDisabled = false)
{
    public string Kind { get; init; } = "peer-list-response";
}

public sealed record DevicePasswordRequestMessage
{
    public string Kind { get; init; } = "device-password-request";
}

public sealed record DevicePasswordResponseMessage(
    bool RequiresPassword, string? Password = null, string? PasswordMode = null)
{
    public string Kind { get; init; } = "device-password-response";
}

public sealed record SetDevicePasswordMessage(string Password)
{
    public string Kind { get; init; } = "set-device-password";
}
