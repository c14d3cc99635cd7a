namespace Syrilio.Calendar;

/// <summary>A memo recipient's user id and name (NGT_UTENTI.DESCR_UTENTE, trimmed).</summary>
public sealed record MemoRecipientName(int UserId, string Name);
