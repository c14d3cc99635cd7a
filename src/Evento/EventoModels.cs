using Syrilio.Common;
namespace Syrilio.Evento;
public sealed record DisposizioneEditRow(int Id, int? IdTipoAttivita, string DescrTipo,
    string? Descr, int GgDaInsEvento, int? IdResp, bool IsFunction, string EsecutoreDescr,
    double? OrarioPrevista, double? OrarioFine, decimal Ore, NotifyFlags Notify,
    IReadOnlyList<DisposizioneDomanda> Checklist)
{
    public static DisposizioneEditRow FromRow(IDictionary<string, object?> r)
    {
        int tipo = Cols.IntOr(r, "ID_TIPO_ATTIVITA"), resp = Cols.IntOr(r, "ID_RESP_ATTIVITA");
        // Zero from IntOr for type or responsible maps to null, so a stored 0 and a missing column
        // read alike; a null ORE becomes 0 hours. Checklist starts empty and is filled separately.
        return new DisposizioneEditRow(Cols.IntOr(r, "ID_TEMPL_ATTIVITA"), tipo == 0 ? null : tipo,
            Cols.Str(r, "DESCR_TIPO_ATTIVITA"), Cols.Str(r, "DESCR_ATTIVITA"), Cols.IntOr(r, "GG_DA_INS_EVENTO"),
            resp == 0 ? null : resp, Cols.IsY(r, "IS_FUNCTION"), Cols.Str(r, "ESECUTORE"),
            Cols.Dbl(r, "ORARIO_PREVISTA"), Cols.Dbl(r, "ORARIO_FINE"), (decimal)(Cols.Dbl(r, "ORE") ?? 0), NotifyFlags.FromRow(r),
            new List<DisposizioneDomanda>());
    }
}

/// <summary>
/// Checklist and Notify default to null when omitted.
/// </summary>
public sealed record DisposizioneForm(int Id, int? IdTipoAttivita, string? Descr, int GgDaInsEvento,
    int? IdResp, bool IsFunction, double? OrarioPrevista, double? OrarioFine, decimal Ore,
    IReadOnlyList<DisposizioneDomanda>? Checklist = null, NotifyFlags? Notify = null);

/// <summary>Chi puo chiudere una disposizione: il responsabile dell'evento, chi ha
/// eventi_pers1 oppure <paramref name="calendarViewAll"/> (permesso sul calendario);
/// altrimenti chi esegue la disposizione stessa o puo chiudere per uno degli esecutori.
/// Se non ci sono esecutori, la chiusura e' libera.</summary>
public static class DisposizioneClosePolicy
{
    public static bool CanClose(int me, bool isEventiPers1, int? eventRespUserId,
        IReadOnlyCollection<int> executors, Func<int, bool> canCloseFor, bool calendarViewAll = false)
    {
        // Any one privilege grants closing before executors are checked.
        if (isEventiPers1 || calendarViewAll || eventRespUserId == me) return true;
        // An empty executor list lets anyone close; canCloseFor is evaluated per executor and
        // stops at the first true, so it may run zero or several times.
        return executors.Count == 0 || executors.Contains(me) || executors.Any(canCloseFor);
    }
}
