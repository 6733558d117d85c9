using System.Text.Json.Serialization;

namespace Shared;

/// One physical display attached to the source machine. Coordinates are in
/// Windows virtual-desktop space — primary monitor is conventionally at
/// (0,0).
public sealed record MonitorInfo(
    int Index,          // stable identity for SelectMonitorMessage
    string Name,        // e.g. "\\.\DISPLAY1"
    int X, int Y,       // virtual-desktop origin of this monitor
    int Width, int Height, // pixel dimensions of this monitor
    bool Primary,        // matches Windows's notion of the primary monitor
    IReadOnlyList<DisplayMode>? Modes = null, // supported display modes
    bool ResolutionChanged = false // display settings changed on receipt of SelectMonitorMessage
)
{
    /// <summary>
    /// Displays Index one-based: Index 0 at 1920×1080 gives n=1, width 1920, height 1080. The
    /// primary suffix is added only when Primary is true. Kept out of JSON.
    /// </summary>
    [JsonIgnore] public string Label => L.T("display.label", ("n", Index + 1), ("width", Width), ("height", Height))
        + (Primary ? L.T("display.primary") : string.Empty);
}
