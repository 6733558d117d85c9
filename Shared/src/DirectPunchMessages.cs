using System.Text.Json.Serialization;

namespace Shared;

public sealed record DirectPunchMessage(string Address, int Port)
{
    /// <summary>
    /// Each message carries a fixed Kind tag naming its payload type.
    /// </summary>
    public string Kind { get; init; } = "direct-punch";
}

public sealed record DirectResultMessage(bool Connected, string? Reason = null)
{
    public string Kind { get; init; } = "direct-result";
}
