namespace Syrilio.Interventi;

/// <summary>
/// Risultato: voce ammessa su una riga di checklist.
/// </summary>
public sealed record InterventoChecklistResult(int Id, string? Descr, bool Osservazioni);
