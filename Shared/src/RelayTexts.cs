namespace Shared;

/// <summary>
/// Teksty relaya dla klienta. Relay nie rozpoznaje języka klienta:
/// znaczenie komunikatu niesie stały klucz i jawne parametry.
/// </summary>
public static class RelayTexts
{
    /// <summary>
    /// Clients look this key up to pick their own wording, so it must stay stable.
    /// </summary>
    public const string NotConnectedKey = "reason.notConnected";

    public static LocalizedText NotConnected(string peerId)
        => LocalizedText.Of(NotConnectedKey, ("id", Format.PeerId(peerId)));

    /// <summary>
    /// Fixed-language text for the same message, carrying the same formatted id.
    /// </summary>
    public static string LegacyNotConnected(string peerId)
        => "Komputer " + Format.PeerId(peerId) + " nie jest połączony z serwerem.";
}
