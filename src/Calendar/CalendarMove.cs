namespace Syrilio.Calendar;

/// <summary>
/// Spostamento di un impegno dell'agenda via drag: la richiesta viene
/// verificata da ImpegnoMoveRules, che rifiuta se l'impegno non è più
/// mobile. Record immutabili + deconstruction.
/// </summary>
public sealed record MoveRequest(
    string Kind, DateTime Start, DateTime End, bool ConfirmLinearWorkflow);

/// <summary>
/// Fatti sull'impegno usati dalla guardia dello spostamento (ImpegnoMoveRules).
/// </summary>
public sealed record MoveFacts(
    bool Closed, bool Recurring, bool Programmata, bool PhaseOpen,
    DateTime? NotBefore, bool LinearWorkflow, double? MaxOre);
