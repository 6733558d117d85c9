using System.Text.Json.Serialization;

namespace Shared;

/// <summary>Relay → client: the exchange failed. Carries the localization key (+ args) the viewer translates; <paramref name="Reason"/> is the fallback text.</summary>
public sealed record FailedMessage(string Reason, string? ReasonKey = null, Dictionary<string, string>? ReasonArgs = null)
{
    /// <summary>
    /// Only Kind, Reason, ReasonKey and ReasonArgs are serialized. Display is JsonIgnored and
    /// rebuilt on the receiving side, falling back to Reason when no key is given.
    /// </summary>
    public string Kind { get; init; } = "failed";

    /// <summary>Builds from a <see cref="LocalizedText"/> phrase.</summary>
    public static FailedMessage Of(LocalizedText reason) => new(reason.Text, reason.Key, reason.Args);

    /// <summary>The translated display string (key + args, fallback text).</summary>
    [JsonIgnore]
    public string Display => LocalizedText.Show(ReasonKey, ReasonArgs, Reason);
}
