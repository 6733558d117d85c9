namespace Shared;

/// <summary>Relay → the target computer: a client wants to view it. The computer answers with an <see cref="IncomingResponseMessage"/>. <paramref name="AllowUnattended"/> = the computer allows access with no password.</summary>
public sealed record IncomingMessage(string SessionId, string ViewerId, string ViewerName, bool AllowInput, string? GroupId = null, string? GroupName = null, bool AllowUnattended = true)
{
    /// <summary>
    /// Type tag for the target computer. Its reply carries the separate tag "incoming-response", so
    /// request and answer stay distinguishable.
    /// </summary>
    public string Kind { get; init; } = "incoming";
}
