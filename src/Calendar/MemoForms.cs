namespace Syrilio.Calendar;

/// <summary>The user's editable form of a memo (DIS_PROMEMORIA.KORD_APP = 43).
/// <paramref name="Etag"/> is the concurrency token read together with the memo.</summary>
public sealed record MemoForm(string? Titolo, string? Luogo, string? Note, DateTime Inizio, DateTime Fine,
    bool TuttoIlGiorno, int? Colore, string? RecurrenceRule, IReadOnlyList<int> Destinatari, string? Etag);

/// <summary>
/// Inizio and Fine are nullable here, unlike the form, because stored memo dates may be absent.
/// </summary>
public sealed record MemoDetail(long Id, string? Titolo, string? Luogo, string? Note,
    DateTime? Inizio, DateTime? Fine, bool TuttoIlGiorno, int? Colore, string? RecurrenceRule,
    IReadOnlyList<int> Destinatari, int? Proprietario, string? Etag);
