namespace Syrilio.Evento.Workflow;

/// <summary>
/// The evento-level side of the step transition: the evento status is
/// re-derived from the state of the disposizioni.
/// <list type="bullet">
///   <item><description>no disposition yet → IN ANALISI when an analysis
///   exists, otherwise IMMESSO;</description></item>
///   <item><description>some disposition still open → IN ATTUAZIONE;</description></item>
///   <item><description>all closed → ATTUATO.</description></item>
/// </list>
/// </summary>
public static class EventStatusRules
{
    public static EventStatus Derive(
        bool hasAnalisi, bool hasDisposizioni, bool allDisposizioniClosed)
    {
        // With no disposizioni, allDisposizioniClosed is ignored, so an empty set never reads as
        // ATTUATO.
        if (!hasDisposizioni)
            return hasAnalisi ? EventStatus.InAnalisi : EventStatus.Immesso;
        // Once any disposition exists, whether an analysis exists no longer matters.
        return allDisposizioniClosed ? EventStatus.Attuato : EventStatus.InAttuazione;
    }
}
