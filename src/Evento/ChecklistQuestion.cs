namespace Syrilio.Evento;

/// <summary>Domanda di checklist con esito (RESULTS_TYPE) e note. <see cref="Riferimenti"/>: riferimenti
/// di compilazione della riga.</summary>
public sealed record ChecklistQuestion(int Id, int NroRiga, string Descr, bool Mandatory, int? IdResultType, string? Note,
    string? Riferimenti = null);
