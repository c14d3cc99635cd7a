namespace Syrilio.Cruscotti;

/// <summary>Sezione "Mail" di un cruscotto (CRU_QUERY MAILSENDER_* + CRU_RECIPIENTS). Date come "yyyy-MM-dd", ore come
/// "HH:mm"; i flag Y/N come bool.</summary>
public sealed record CruscottoMailsenderDto(
    bool MailsenderNotification, int RecurrenceType, int? DayOfWeek, int? DayOfMonth, int? DayOfYear, int? MonthOfYear,
    string? SendingStartDate, string? SendingEndDate, string? SendingTime,
    string? Subject, string? Body, string? AttachmentName,
    IReadOnlyList<CruscottoRecipientDto> Recipients);

/// <summary>Un destinatario in CRU_RECIPIENTS.</summary>
public sealed record CruscottoRecipientDto(
    string RecipientType, int? RecipientValue, string? Email, string? Description, bool Attivo,
    int? IdUserToShowData, int? Id);
