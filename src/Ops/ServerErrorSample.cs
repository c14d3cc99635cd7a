using System.Text.Json.Serialization;

namespace Syrilio.Ops
{
    /// <summary>
    /// The last unhandled server error: when, on which path, and an optional short detail.
    /// </summary>
    public sealed record ServerErrorSample(
        [property: JsonPropertyName("at")] DateTimeOffset At,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("detail")] string? Detail);
}
