namespace Shared;

/// <summary>Relay → client: session established with <paramref name="PeerName"/>.</summary>
public sealed record ConnectedMessage(string SessionId, string PeerId, string PeerName)
{
    /// <summary>
    /// Type tag the client reads to tell a success from "failed" or "status".
    /// </summary>
    public string Kind { get; init; } = "connected";
}
