namespace Shared;

/// <summary>Relay → client: a freeform progress note.</summary>
public sealed record StatusMessage(string State, string? Detail = null)
{
    /// <summary>
    /// This tag alone marks a progress note, because State is freeform text.
    /// </summary>
    public string Kind { get; init; } = "status";
}
