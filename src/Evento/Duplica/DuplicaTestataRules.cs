namespace Syrilio.Evento.Duplica;

/// <summary>
/// Regole pure di DuplicaBozza che non dipendono dal provider (il tipo di workflow letto da
/// EVA_TemplateEvento.WKF_TYPE arriva come parametro). Estratte da <c>DuplicaEventoService</c>
/// (PUT /gestione-eventi/duplica/{id_evento}).
/// </summary>
public static class DuplicaTestataRules
{
    /// <summary>Titolo della nuova bozza: "&lt;titolo sorgente&gt; (Copia dell'Evento Numero: {id} Rif.: {nro})".</summary>
    public static string CopyTitle(string srcTitle, int srcEventId, string srcNro)
        => $"{srcTitle} (Copia dell'Evento Numero: {srcEventId} Rif.: {srcNro})";

    /// <summary>
    /// Data prevista di un clone dopo lo sdoppiamento. Workflow N: offset originale
    /// («dataPrevista − dataInizio» in giorni) preservato dove <c>&gt; 0</c>, altrimenti la nuova data evento.
    /// Workflow L: nuova data evento più <paramref name="linearCumDays"/>, somma dei tempi delle attività
    /// calcolata dal chiamante. Qualsiasi altro tipo di workflow cade sulla nuova data evento.
    /// Le date sono considerate senza orario.
    /// </summary>
    public static DateTime RecomputeDataPrevista(
        string? workflowType, DateTime srcEventDate, DateTime srcDataPrevista, DateTime newEventDate, int linearCumDays)
    {
        // Null, padded or lower-case types are normalized, so " n " counts as N.
        var wfType = (workflowType ?? "").Trim().ToUpperInvariant();
        if (wfType == "N"){
            // The offset is counted on dates only. An event on day 1 expected on day 11 gives
            // offset 10, and a new event on day 40 gives day 50. A zero or negative offset yields
            // the new event date.
            var orig = (srcDataPrevista.Date - srcEventDate.Date).Days;
            return newEventDate.Date.AddDays(orig > 0 ? orig : 0);
        }

        // linearCumDays is added unchecked, so a negative value gives a date before the event.
        if (wfType == "L") return newEventDate.Date.AddDays(linearCumDays);
        return newEventDate.Date;
    }
}
