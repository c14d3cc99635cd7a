namespace Syrilio.Cruscotti;

/// <summary>Una riga di cronologia invii (CRU_HISTORY) con il tipo destinatario da CRU_RECIPIENTS e i flag di presenza
/// degli allegati xlsx/png (CRU_HISTORY_ATTACHMENTS).</summary>
public sealed record CruscottoHistoryDto(string? SentTo, string? Email, string? SentOn, int? EmailStatus, string? RecipientType, int Id, bool HasXlsx, bool HasPng);
