namespace Syrilio.Evento;

/// <summary>Risposta a una domanda checklist: tipo esito (RESULTS_TYPE, IdResultType) e note.</summary>
public sealed record ChecklistAnswer(int Id, int? IdResultType, string? Note);
