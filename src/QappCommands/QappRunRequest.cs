namespace Syrilio.QappCommands;

/// <summary>
/// Payload strutturato di una richiesta di esecuzione Qapp.
/// </summary>
public sealed record QappRunRequest(
    int Kord,
    int RecordId,
    int? UserId,
    DateTime? Slot,
    IReadOnlyList<string>? Guids = null,
    string? Hook = null,
    int? DisposizioneId = null,
    IReadOnlyList<long>? AttivitaIds = null,
    int? HookSubId = null)
{
    /// <summary>
    /// Arguments are positional, so their order must match QappContext's constructor; nulls are
    /// passed on unchanged.
    /// </summary>
    public QappContext ToContext() => new(Kord, RecordId, UserId, Slot, Guids, Hook, DisposizioneId, AttivitaIds, HookSubId);
}
