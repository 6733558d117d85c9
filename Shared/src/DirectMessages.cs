namespace Shared;

/// <summary>One direct address to try over WireGuard.</summary>
public sealed record DirectCandidate(string Address, int Port, string Kind);

/// <summary>Host to Controller. Spare addresses for Direct mode after E2E verification.</summary>
public sealed record DirectOfferMessage(
    IReadOnlyList<DirectCandidate> Candidates,
    string? QuicCertificate = null)
{
    /// <summary>
    /// Serialized with the offer; QuicCertificate is optional and stays null when omitted.
    /// </summary>
    public string Kind { get; init; } = "direct-offer";
}
