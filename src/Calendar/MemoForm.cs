namespace Syrilio.Calendar;

/// <summary>Dati del modulo di un memo: testo, date, colore, ricorrenza, destinatari ed etag.</summary>
public sealed record MemoForm(string? Titolo, string? Luogo, string? Note, DateTime Inizio, DateTime Fine,
    bool TuttoIlGiorno, int? Colore, string? RecurrenceRule, IReadOnlyList<int> Destinatari, string? Etag);
