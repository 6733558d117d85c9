namespace Shared;

/// Supported display mode (resolution) for a monitor.
public sealed record DisplayMode(int Width, int Height)
{
    /// <summary>
    /// Gives e.g. "2560×1440" with the × sign, not letter x.
    /// </summary>
    public override string ToString() => $"{Width}×{Height}";
}
