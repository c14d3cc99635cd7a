namespace Syrilio.Cruscotti;

/// <summary>
/// Destinatario dell'invio email di un cruscotto.
/// </summary>
public sealed record CruscottoRecipientDto(
    string Type,
    int? Value,
    string? Email,
    string? Descrizione,
    bool Attivo,
    int? IdUserToShowData,
    int? Id = null);

/// <summary>
/// Mailsender complessivo: ricorrenza dell'invio periodico, testo dell'email,
/// nome dell'allegato e destinatari.
/// </summary>
public sealed record CruscottoMailsenderDto(
    bool Enabled,
    int RecurrenceType,
    int? DayOfWeek,
    int? DayOfMonth,
    int? DayOfYear,
    int? MonthOfYear,
    string? StartDate,
    string? EndDate,
    string? SendTime,
    string EmailSubject,
    string EmailBody,
    string AttachmentName,
    IReadOnlyList<CruscottoRecipientDto> Recipients);
