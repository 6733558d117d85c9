namespace Shared;

/// <summary>Host to Controller. A terminal process exited on its own.</summary>
public sealed record TerminalExitedMessage(int Id, int? ExitCode, string? Reason = null)
{
    public string Kind { get; init; } = "terminal-exited";
}

/// <summary>Host to Controller. A message for the user, shown in the terminal.</summary>
/// <param name="Text">English text, also used by old Controllers.</param>
/// <param name="TextKey">Translated key. New Controllers use it.</param>
public sealed record HostNoticeMessage(
    string Text,
    bool Error = false,
    string? TextKey = null,
    Dictionary<string, string>? TextArgs = null)
{
    public string Kind { get; init; } = "host-notice";

    /// <summary>
    /// Keeps the English text next to the key, so old Controllers still get readable text.
    /// </summary>
    public static HostNoticeMessage Of(LocalizedText text, bool error = false)
        => new(text.Text, error, text.Key, text.Args);

    /// <summary>
    /// Excluded from JSON; receivers rebuild it from TextKey, TextArgs and Text.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => LocalizedText.Show(TextKey, TextArgs, Text);
}

/// <summary>Controller to Host. Switch to the monitor at this index.</summary>
public sealed record SelectMonitorMessage(int Index)
{
    public string Kind { get; init; } = "select-monitor";
}

/// <summary>Controller to Host. Send SAS, like Ctrl+Alt+Del on the remote machine.</summary>
public sealed record SecureAttentionMessage
{
    /// <summary>
    /// The only serialized member, so the message is just its Kind.
    /// </summary>
    public string Kind { get; init; } = "secure-attention";
}
