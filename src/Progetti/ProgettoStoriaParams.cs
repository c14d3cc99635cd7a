namespace Syrilio.Progetti;

/// <summary>
/// Parametri dei promemoria automatici prodotti dalla modifica di un progetto (storia del progetto).
///
/// <see cref="IdTipoPromemoria"/> o <see cref="IdStatoPromemoria"/> a zero spengono la storia
/// del tutto.
/// </summary>
public sealed record ProgettoStoriaParams(
    int IdTipoPromemoria,
    int IdStatoPromemoria,
    bool CambioResp,
    bool CambioPriorita,
    bool InserimentoFase = false,
    bool EliminazioneFase = false);

/// <summary>
/// Regole pure che decidono se una modifica al progetto merita una riga di storia.
/// </summary>
public static class ProgettoStoriaRules
{
    /// <summary>
    /// Both ids must be positive; zero or negative disables every check below. In RespChanged and
    /// PrioritaChanged a null new value never counts as a change, while null old to a new value
    /// does.
    /// </summary>
    public static bool Enabled(ProgettoStoriaParams p) => p.IdTipoPromemoria > 0 && p.IdStatoPromemoria > 0;

    /// <summary>
    /// Il responsabile cambia: serve il nuovo valore, diverso dal precedente (anche se
    /// quest'ultimo manca).
    /// </summary>
    public static bool RespChanged(ProgettoStoriaParams p, int? oldResp, int? newResp)
        => Enabled(p) && p.CambioResp && newResp is { } resp && oldResp != resp;

    /// <summary>Idem per la priorità.</summary>
    public static bool PrioritaChanged(ProgettoStoriaParams p, int? oldPrio, int? newPrio)
        => Enabled(p) && p.CambioPriorita && newPrio is { } prio && oldPrio != prio;

    /// <summary>
    /// Testi delle storie automatizzate: il separatore è un solo <c>\r</c>, non <c>\r\n</c>.
    /// </summary>
    public static string RespMessage(string descrPrecedente, string descrNuovo)
        => $"È stato modificato il responabile del progetto: \rResponsabile precedente: {descrPrecedente}\rNuovo responsabile: {descrNuovo}";

    /// <summary>
    /// Uses the same single \r separator as RespMessage.
    /// </summary>
    public static string PrioritaMessage(string descrPrecedente, string descrNuova)
        => $"È stata modificata la priorità del progetto: \rPriorità precedente: {descrPrecedente}\rNuova priorità: {descrNuova}";
}
