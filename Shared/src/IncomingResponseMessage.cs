namespace Shared;

/// <summary>Target computer → relay: accept or refuse an incoming connection.</summary>
public sealed record IncomingResponseMessage(string SessionId, bool Accept, string? Reason = null, string? ReasonKey = null, Dictionary<string, string>? ReasonArgs = null)
{
    /// <summary>
    /// A different tag from "incoming", so a reply is never mistaken for a new request.
    /// </summary>
    public string Kind { get; init; } = "incoming-response";
}
