namespace Syrilio.Evento;

/// <summary>
/// Collegamento di un workflow per l'editor (F-10): esito originario,
/// calcolo data, gravità, esito di chiusura e disponibilità su EvaView.
/// </summary>
public sealed record WorkflowEditEdge(int Id, int FromStepId, int? ToStepId, int? ResultId,
    string? ResultDescription, int DateCalculationType, int ClosureResultType, int? IdGravita,
    int PublicStatusSelectionType, int? IdEvaPublicStatus, int? DelayDays, bool IsDateEditable,
    int FromPointIndex = -1, int ToPointIndex = -1, string? Points = null);
