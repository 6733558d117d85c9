namespace Shared;

/// <summary>First message over Fly WireGuard. Does not contain input, shell output, or terminal text.</summary>
/// <param name="Version">Protocol version.</param>
/// <param name="Role">host or controller.</param>
/// <param name="Certificate">Raw Ed25519 public key, base64.</param>
/// <param name="EphemeralKey">Raw X25519 public key, base64.</param>
/// <param name="Nonce">Random bytes, base64.</param>
/// <param name="Signature">Ed25519 signature over transcript, base64.</param>
public sealed record E2eHelloMessage(
    int Version,
    string Role,
    string Certificate,
    string EphemeralKey,
    string Nonce,
    string Signature)
{
    /// <summary>
    /// Serialized with the hello; as init, deserialization overwrites it from incoming JSON, and
    /// the default stays only when absent.
    /// </summary>
    public string Kind { get; init; } = "e2e-hello";
}
