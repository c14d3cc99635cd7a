/*
 * Records for a distribution write result, a status plus an id defaulting to zero, and a send
 * input date.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribuzioneWriteResult(
    DocDistribuzioneWriteStatus Status,
    int IdDistribuzione = 0
)
{
    /// <summary>
    /// System.Text.Json skips Version, so it is never written or read back, yet it still counts in
    /// record equality.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Version { get; init; }
}

public sealed record DocDistribuzioneSendInput(DateTime DataDistribuzione);
