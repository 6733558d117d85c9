/*
 * Carries the reply to a device-password change, with success, whether a password is required and
 * an optional reason; Display yields null when neither ReasonKey nor Reason is set.
 */
using System.Text.Json.Serialization;

namespace Shared;

public sealed record SetDevicePasswordResponseMessage(
    bool Ok,
    bool RequiresPassword,
    string? Reason = null,
    string? ReasonKey = null,
    Dictionary<string, string?>? ReasonArgs = null)
{
    /// <summary>
    /// Fixed tag naming this message type.
    /// </summary>
    public string Kind { get; init; } = "set-device-password-response";
    /// Localized form for toast/status display.
    [JsonIgnore] public string? Display =>
        ReasonKey is not null || Reason is not null
            ? LocalizedText.Show(ReasonKey, ReasonArgs, Reason)
            : null;
}
