namespace Shared;

/// <summary>Client → relay: establish a session to the computer addressed by <paramref name="Target"/> (its ID). <paramref name="Password"/> is the access password, required only when that computer demands one.</summary>
public sealed record ConnectMessage(string Target, bool AllowInput, string? Password = null)
{
    /// <summary>
    /// Fixed type tag sent with the message; it is not a constructor parameter, so callers never
    /// supply it.
    /// </summary>
    public string Kind { get; init; } = "connect";
}
