/*
 * Immutable result record; Error and EsitoChiusura may be null, the latter by default.
 */
namespace Syrilio.Evento;

public sealed record FirmaWorkflowResult(
    bool Ok,
    bool EventClosed,
    int NextDispositionId,
    string? Error,
    string? EsitoChiusura = null
);
