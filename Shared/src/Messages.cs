using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared;

/// <summary>First message sent by every device after the plain TCP connect.</summary>
/// <param name="Role">"host", "controller" or "register-device"</param>
/// <param name="Name">Optional display name</param>
/// <param name="Id">The device ID the client claims</param>
public sealed record HelloMessage(ClientRole Role, string ClientVersion, string? Name = null, string? Machine = null, string? Computer = null, string? Id = null)
{
    /// <summary>
    /// Kind is not a constructor parameter, so it keeps this default unless set in an initializer.
    /// System.Text.Json writes it with the other public properties as the message's type tag.
    /// </summary>
    public string Kind { get; init; } = "hello";
}

/// <summary>What a hello connects as; the wire form is "host", "controller" or "register-device".</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClientRole>))]
public enum ClientRole
{
    [JsonStringEnumMemberName("host")] Host,
    [JsonStringEnumMemberName("controller")] Controller,
    [JsonStringEnumMemberName("register-device")] RegisterDevice,
}

public static class ClientRoleExtensions
{
    /// <summary>The relay.role.* text key for the role.</summary>
    public static string ResourceKey(this ClientRole role) => role switch
    {
        ClientRole.Host => "relay.role.host",
        ClientRole.Controller => "relay.role.viewer",
        _ => "relay.role.register",
    };
}

/// <summary>Relay → client: the hello was refused, with the reason.</summary>
public sealed record HelloDeniedMessage(string Reason)
{
    public string Kind { get; init; } = "hello-denied";
}

public sealed record HelloOkMessage(string PeerId, string PeerName, string RelayName, string? GroupId = null, string? GroupName = null)
{
    public string Kind { get; init; } = "hello-ok";
}

/// <summary>
/// Sent by a device that has a key but no valid certificate. The relay signs the
/// device's public key into a certificate.
///
/// <para><paramref name="PublicKey"/> is the raw 32-byte Ed25519 key, base64.
/// <paramref name="DeviceName"/> is a label only; it is not authentication.
/// <paramref name="LegacyCertificate"/> may be sent by an old device after a
/// server upgrade.</para>
/// </summary>
public sealed record RegisterDeviceMessage(string PublicKey, string? DeviceName, string? LegacyCertificate)
{
    public string Kind { get; init; } = "register-device";
}

public sealed record RegisterDeviceResponseMessage(bool Ok, string? DeviceId, string? Certificate, string? Reason, string? ReasonKey = null, Dictionary<string, string>? ReasonArgs = null)
{
    /// <summary>
    /// As with HelloMessage.Kind, this string names the message type in the JSON.
    /// </summary>
    public string Kind { get; init; } = "register-device-response";

    /// <summary>
    /// Failure leaves DeviceId and Certificate null and keeps the reason both as plain text and as
    /// a key with arguments, so Display can render it in the local language.
    /// </summary>
    public static RegisterDeviceResponseMessage Failed(LocalizedText reason) =>
        new(false, null, null, reason.Text, reason.Key, reason.Args);

    /// <summary>The reason in the local language, or null if there is none.</summary>
    [JsonIgnore]
    public string? Display => Reason is null && ReasonKey is null ? null : LocalizedText.Show(ReasonKey, ReasonArgs, Reason);
}


/// <summary>
/// Server-initiated host policy payload: the host's group, password mode,
/// list visibility, whether unattended access is allowed and the password to use.
/// </summary>
public sealed record HostPolicyMessage(string GroupId, string GroupName, string PasswordMode, bool ListEnabled, bool AllowUnattended, string? Password)
{
    public string Kind { get; init; } = "host-policy";
}
