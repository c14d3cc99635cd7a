using System.Text.Json.Serialization;

namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Result of the UpdateRuoli operation.
/// </summary>
public sealed record DocRuoliUpdateResult(
    DocRuoliUpdateStatus Status,
    bool AccessForcedBack = false)
{
    /// <summary>
    /// The version string associated with this row. Not serialized to JSON.
    /// </summary>
    [JsonIgnore]
    public string? Version { get; init; }
}
