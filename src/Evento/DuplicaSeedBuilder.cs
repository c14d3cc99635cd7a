using Syrilio.Cdata;
using Syrilio.Evento.Duplica;
using Syrilio.Riferimenti;

namespace Syrilio.Evento;

/// <summary>
/// Punto 1 (aggregazione): assembla il <see cref="DuplicaSeed"/> unico partendo dall'evento
/// d'origine. È il "seme" di partenza del wizard: il client non chiede più i dati separati
/// (eventi/{id}, …/disposizioni, …/costi), ma riceve qui tutto in una sola risposta —
/// testata + disposizioni (computed dalla preview) + costi origine + riferimenti + Cdata.
///
/// Nessuna query nuova: riusa i repository/metodi già esistenti (<see cref="EventiRepository"/>,
/// <see cref="EventoDuplicaService"/>, <see cref="RiferimentiRepository"/>,
/// <see cref="CdataRepository"/>) componendoli nel DTO <c>DuplicaSeed</c>.
/// </summary>
public sealed class DuplicaSeedBuilder
{
    /// <summary>
    /// Codice ordinamento del tipo "evento" per <c>RIFERIMENTI</c>/<c>RIFERIMENTI_DOCUMENTI</c>
    /// (allegati/link).
    /// </summary>
    private const int KordEventi = 14;

    /// <summary>
    /// All four dependencies are used only inside Build, and the builder holds no state of its own
    /// between calls.
    /// </summary>
    private readonly EventiRepository _repo;
    private readonly EventoDuplicaService _duplica;
    private readonly RiferimentiRepository _riferimenti;
    private readonly CdataRepository _cdata;

    public DuplicaSeedBuilder(EventiRepository repo, EventoDuplicaService duplica, RiferimentiRepository riferimenti, CdataRepository cdata)
    {
        _repo = repo;
        _duplica = duplica;
        _riferimenti = riferimenti;
        _cdata = cdata;
    }

    /// <summary>
    /// Evento origine inesistente → <c>null</c>. Il duplicato non copia
    /// documenti/foto/avanzamenti: qui si riportano solo disposizioni (re-datate dalla preview) e
    /// costi (importi originali come base del nuovo totale).
    /// </summary>
    public DuplicaSeed? Build(int sourceId, DuplicaOptions opts, int userId, bool hasDatiP)
    {
        // The second argument is passed as 0. A missing source event is the only case that yields
        // null, and it returns before any other repository is queried.
        EventoDetail? source = _repo.FindEvento(sourceId, 0);
        if (source is null)
        {
            return null;
        }

        // The preview supplies the new title, the re-dated activities and the counts shown in the
        // Duplicate tab. The builder does not recompute any of them.
        DuplicaPreview prev = _duplica.Preview(sourceId, opts);
        // Only activities that the preview returned survive into the copy. An activity missing
        // from the preview has no entry here and is dropped by the filter below; duplicate
        // activity ids in the preview would make ToDictionary throw.
        Dictionary<int, DateTime> newDate = prev.Disposizioni.ToDictionary(d => d.IdAttivita, d => d.DataPrevista);

        List<EventoDisposizione> disps = _repo.FindDisposizioni(sourceId)
            .Where(d => newDate.ContainsKey(d.Id))
            .Select(d => d with
            {
                DataPrevista = newDate[d.Id],
                DataEffettiva = null,   // pianificate, non ancora eseguite
                Esito = null,
                NoteChiusura = null,
                ChiusoDa = null,
                // Regola "stato checklist solo se ha checklist": A per ogni disposizione che ha checklist,
                // N conservato per quelle senza; stato concluso/non-conformità → A.
                StatoCkl = IsNoChecklist(d.StatoCkl) ? d.StatoCkl : "A",
                InsertUtenteDate = null,
                ModificaUtenteDate = null,
                Version = null,
            })
            .ToList();

        // The raw cost rows are returned unchanged as the new event's costs and also summed into
        // its total. For example, a fixed cost of 100 plus rows of 30 and 20 gives a total of 150.
        List<EventoCostoRiga> costsRaw = _repo.FindCosti(sourceId);

        // Testata del form: identica all'origine salvo stato, chiusura, creazione, collegamenti e
        // snapshot. Id=0 marca l'inserimento. Costo totale = fisso + somma costi-origine.
        EventoDetail duplica = source with
        {
            Id = 0,
            Nro = null,
            Titolo = prev.NewTitolo,
            DataEvento = opts.NewDate,
            StatoId = 1,
            Stato = null,
            DataChiusura = null,
            ChiusoDa = null,
            Gravita = null,
            DataCreazione = null,
            ImmessoDa = null,
            CostoTotale = source.CostoFisso + costsRaw.Sum(c => c.Importo),
            SnapshotHash = null,
            HasCollegamenti = false,
        };

        // Allegati/link — opzionali. null se non copiati.
        RiferimentiView? riferimenti = opts.CopyRiferimenti
            ? _riferimenti.ForOwner(KordEventi, sourceId)
            : null;

        // Cdata: dall'evento origine se copiati (o se manca il modello), altrimenti dalla proiezione del modello.
        IReadOnlyList<CdataSection> cdata = opts.CopyCdata || source.IdTemplateEvento <= 0
            ? _cdata.ForEvento(sourceId, userId, hasDatiP)
            : _cdata.ForModelloEvento(source.IdTemplateEvento, userId, hasDatiP, source.IdClasse);

        // Source number and title come from the original event, because the copy's header has its
        // number and title replaced.
        return new DuplicaSeed(
            SourceId: sourceId,
            SourceNro: source.Nro,
            SourceTitolo: source.Titolo,
            Testata: duplica,
            Disposizioni: disps,
            Costi: costsRaw,
            NChecklist: prev.NChecklist,
            NRiferimenti: prev.NRiferimenti,
            NDocumenti: prev.NDocumenti,
            Riferimenti: riferimenti,
            Cdata: cdata);
    }

    // null/vuoto/"N" = nessuna checklist.
    private static bool IsNoChecklist(string? statoCkl)
        => string.IsNullOrWhiteSpace(statoCkl) || statoCkl.Trim().ToUpperInvariant() == "N";
}
