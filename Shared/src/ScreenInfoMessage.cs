namespace Shared;

/// Desktop layout description of the source machine.
/// The Width/Height/VirtualX/VirtualY fields describe the virtual
/// desktop — the union of every attached monitor. <see cref="Monitors"/>
/// and <see cref="ActiveMonitor"/> describe the individual displays.
public sealed record ScreenInfoMessage(
    int Width, int Height, int VirtualX, int VirtualY, string MachineName,
    IReadOnlyList<MonitorInfo>? Monitors = null, // null on legacy servers
    int ActiveMonitor = -1,                       // -1 means "all monitors" (capture the entire virtual desktop)
    string? Desktop = null,                       // active desktop name (null for legacy peers)
    bool Clipboard = false,                      // source can sync clipboard
    bool Control = false,
    bool Terminal = false,
    bool Tunnels = false,                        // source accepts port-forward tunnels
    bool Audio = false)                          // source captures+forwards its audio output
{
    /// <summary>
    /// Serialized type tag. Width and Height span the union of all monitors, so capture with
    /// ActiveMonitor -1 covers that whole area, including any negative VirtualX/VirtualY offset.
    /// </summary>
    public string Kind { get; init; } = "screen-info";
}
