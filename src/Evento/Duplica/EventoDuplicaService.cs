/*
 * Duplicates an event into a new one, and offers a read-only preview of what that copy would
 * contain. Preview opens its own connection and only counts and lists rows of the source event.
 * Duplicate copies inside one transaction: the header with a fresh id and number, physical rows,
 * costs, activities with shifted dates, checklist answers, optional inline edits, references,
 * custom data, regenerated notifications, the documents sheet, status and public info. The
 * activity copy returns an old→new id map that the checklist copy and the activity edits depend
 * on, so that order must hold. After commit a creation notification is attempted outside the
 * transaction, and any failure there is swallowed.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Riferimenti;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Evento.Creation;

namespace Syrilio.Evento.Duplica;

/// <summary>
/// Duplicazione di un evento (spec_duplica_evento_v1.md). Preview read-only +
/// esecuzione in UNA transazione. L'Option "Duplica" del glossario
/// (CONCEPTS.md) NON duplica gli allegati: P1 li omette (best-effort).
/// Reuse: RowCopyEngine (testata, attività, RIGHE_EVENTO, costi, checklist),
/// Sequences, EvaCounters/NroEvento, SendCreationNotifications. Le notifiche si
/// rigenerano dalla stessa sync del salva-disposizione (no parity legacy).
/// </summary>
public sealed class EventoDuplicaService
{
    /// <summary>
    /// Connection source; Preview and Duplicate each open and dispose their own connection from it.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Supplies template loading, template-based copies of references, cdata and public info, class
    /// code lookups and the post-commit creation notifications.
    /// </summary>
    private readonly EventoCreationRepository _creation;
    /// <summary>
    /// Used only for SyncDispositionNotifications when notifications are regenerated; the
    /// repository's static members are called on the type directly.
    /// </summary>
    private readonly DisposizioniWriteRepository _disp;
    /// <summary>
    /// Instance used by ApplyRiferimentiDesired to update, delete and insert references; WriteValue
    /// is called statically.
    /// </summary>
    private readonly RiferimentiWriteRepository _riferimenti;
    // KORD (Kord2000) dell'applicazione Eventi: i riferimenti/cdata
    // dell'EVENTO hanno questo modulo.
    private const int KordEventi = 14;

    /// <param name="riferimenti">repo dei riferimenti; l'overload senza
    /// questo parametro ne crea uno con la stessa factory (sicuro: niente
    /// stato mutabile, dipende solo da IDbConnectionFactory).</param>
    public EventoDuplicaService(IDbConnectionFactory db,
        EventoCreationRepository creation, DisposizioniWriteRepository disp,
        RiferimentiWriteRepository riferimenti)
    {
        _db = db; _creation = creation; _disp = disp; _riferimenti = riferimenti;
    }

    /// <summary>
    /// Chains to the full constructor with a references repository built from the same factory.
    /// </summary>
    public EventoDuplicaService(IDbConnectionFactory db,
        EventoCreationRepository creation, DisposizioniWriteRepository disp)
        : this(db, creation, disp, new RiferimentiWriteRepository(db)) { }

    /// <summary>Y/N dal form del client (case-insensitive); tutto ciò che
    /// non è esattamente "Y" (null compreso) è "N".</summary>
    private static bool IsY(string? v) =>
        string.Equals(v?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ PREVIEW

    public DuplicaPreview Preview(int sourceId, DuplicaOptions opts)
    {
        // Preview runs without a transaction because it issues only SELECTs.
        using var conn = _db.Create();
        conn.Open();
        var src = conn.QueryFirstOrDefault<SrcTestata>(
            @"SELECT ID_TEMPLATE_EVENTO, ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, WORKFLOW_TYPE, NRO_EVENTO, DATA_EVENTO, DESCR_TITOLO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @id",
            new { id = sourceId });
        // A missing source event yields NotFound before any other query runs.
        if (src is null) throw ApiException.NotFound($"Evento {sourceId} non trovato.");

        // A null workflow type counts as "N"; trimming and upper-casing make " c" match "C".
        string wt = (src.WORKFLOW_TYPE ?? "N").Trim().ToUpperInvariant();
        // Workflow "C" restricts the activity queries to the first row: a C event with rows 1, 2
        // and 3 previews and copies only row 1. CopyDisposizioni rebuilds the same filter, so the
        // preview and the copy agree.
        string attFilter = "ID_EVENTO = @id" + (wt == "C" ? " AND NRO_RIGA = 1" : "");

        // Local helper that runs a scalar COUNT with the source id bound as @id.
        int Count(string sql) => conn.ExecuteScalar<int>(sql, new { id = sourceId });

        // Counts checklist answers only for the activities the filter keeps, matching what
        // CopyChecklist copies through the activity id map.
        int domande = Count("SELECT COUNT(*) FROM EVA_DOMANDE_EVENTO WHERE ID_EVENTO = @id AND ID_ATTIVITA IN (SELECT ID_ATTIVITA FROM EVA_ATTIVITA WHERE " + attFilter + ")");
        int righe = Count("SELECT COUNT(*) FROM EVA_RIGHE_EVENTO WHERE ID_EVENTO = @id");
        int docs = Count("SELECT COUNT(*) FROM EVA_DOCUMENTI WHERE ID_EVENTO = @id");
        // References are counted only when the option is set, and only non-template rows whose
        // type belongs to KORD 14, the same filter CopyRiferimentiFromEvent uses. With the option
        // off the preview shows 0 even when a template would supply references.
        int riferimenti = opts.CopyRiferimenti
            ? Count("SELECT COUNT(*) FROM EVA_REFERENCES r JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES WHERE r.ID_EVENTO = @id AND r.IS_MODELLO = 'N' AND t.MODULE_KORD_ID = " + KordEventi) : 0;
        // Read separately from the header query above; this is the value that carries over with
        // the header unless an inline fixed-cost edit replaces it.
        decimal costoFisso = conn.ExecuteScalar<decimal>(
            "SELECT COSTO_FISSO FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @id",
            new { id = sourceId });

        // A source without DATA_EVENTO falls back to the new date, the same fallback Duplicate
        // passes to CopyDisposizioni.
        DateTime srcDate = src.DATA_EVENTO?.Date ?? opts.NewDate.Date;
        DateTime newDate = opts.NewDate.Date;

        var attRows = conn.Query<PrevDisp>(
            "SELECT ID_ATTIVITA, NRO_RIGA, DESCR_ATTIVITA, DATA_PREVISTA, DELAY_DAYS, ORE FROM EVA_ATTIVITA WHERE " + attFilter + " ORDER BY NRO_RIGA",
            new { id = sourceId }).ToList();
        // Running total of delay days in NRO_RIGA order: delays of 2, null and 3 give 2, 2 and 5
        // for the three rows.
        int delacc = 0;
        var dispositions = new List<DuplicaDispPreview>();
        foreach (var a in attRows)
        {
            delacc += a.DELAY_DAYS ?? 0; // COALESCE(DELAY_DAYS, 0) come il template
            // Uses the same rule and running delay as CopyDisposizioni, so without an inline date
            // edit the preview shows the dates the copy will write.
            DateTime m = DuplicaTestataRules.RecomputeDataPrevista(wt, srcDate, a.DATA_PREVISTA, newDate, delacc);
            dispositions.Add(new DuplicaDispPreview(a.ID_ATTIVITA, a.NRO_RIGA, a.DESCR_ATTIVITA, null, m, a.ORE));
        }
        // Costs are listed as stored in the source; inline cost edits are not reflected here.
        var costRows = conn.Query<PrevCosto>(
            "SELECT ID_TIPO_COSTO, ORE, PREZZO, NOTE FROM EVA_COSTI WHERE ID_EVENTO = @id",
            new { id = sourceId });
        var costList = costRows.Select(c => new DuplicaCostoPreview(c.ID_TIPO_COSTO, null, c.ORE, c.PREZZO, c.NOTE)).ToList();

        // The activity and cost counts are taken from the lists just built, so they always match
        // the detail lists returned; the proposed title comes from the same CopyTitle call as
        // CopyTestata.
        return new DuplicaPreview(sourceId, src.DESCR_TITOLO, src.NRO_EVENTO, wt,
            DuplicaTestataRules.CopyTitle(src.DESCR_TITOLO, sourceId, src.NRO_EVENTO),
            dispositions.Count, domande, costList.Count, righe, riferimenti, docs, costoFisso,
            dispositions, costList);
    }

    // ------------------------------------------------------------------ DUPLICA

    public EventoDuplicaResult Duplicate(int sourceId, DuplicaOptions opts, int actingUserId)
        => Duplicate(sourceId, opts, new DuplicaEdits(null, null, null, null, null, null, null, null, null, null), actingUserId);

    /// <summary>
    /// Runs the whole copy on one connection and transaction passed to every helper. An exception
    /// anywhere before Commit leaves nothing persisted, because the transaction is disposed
    /// uncommitted and rolls back.
    /// </summary>
    public EventoDuplicaResult Duplicate(int sourceId, DuplicaOptions opts, DuplicaEdits edits, int actingUserId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var src = conn.QueryFirstOrDefault<SrcTestata>(
            @"
            SELECT ID_TEMPLATE_EVENTO, ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, WORKFLOW_TYPE,
                   NRO_EVENTO, DATA_EVENTO, DESCR_TITOLO
              FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @id", new { id = sourceId }, tx);
        if (src is null) throw ApiException.NotFound($"Evento {sourceId} non trovato.");

        // Normalized exactly as in Preview, so both pick the same activity filter.
        string wt = (src.WORKFLOW_TYPE ?? "N").Trim().ToUpperInvariant();
        // An inline event date overrides the option's date, and the time part is dropped; this
        // date feeds the number's year in CopyTestata and the activity date shift.
        DateTime newDate = (edits.DataEvento ?? opts.NewDate).Date;

        // 1) Testata (+ sequence/nro).
        int newId = CopyTestata(conn, tx, sourceId, src, edits, actingUserId, newDate, out string nro);

        // 2) Righe fisiche.
        CopyRighe(conn, tx, sourceId, newId, actingUserId);

        // 3) Attività: titoli/effort/delay + date shiftate; criterio three-phase
        // da EVA_DOMANDE_EVENTO; checklist; notifiche nuove.
        CopyCosti(conn, tx, sourceId, newId);
        // The returned old→new activity map must exist before the checklist copy and the activity
        // edits, which both translate source activity ids through it.
        var attMap = CopyDisposizioni(conn, tx, sourceId, newId, wt, src.DATA_EVENTO?.Date ?? newDate, newDate, actingUserId);
        // Checklist rows are copied before the final-list edits, so deleting a clone in
        // ApplyDisposizioniDesired also removes its copied answers.
        CopyChecklist(conn, tx, sourceId, newId, attMap, opts.CopyChecklistNote);
        // Editing inline (opzionale): date/ore delle disposizioni dopo la
        // copia; costi/fisso se forniti (sostituiscono quelli copiati).
        if (edits.Disposizioni is not null)
            ApplyDisposizioniDesired(conn, tx, newId, attMap, edits.Disposizioni, actingUserId);
        else
            ApplyDisposizioniEdits(conn, tx, attMap, edits.DisposizioniEdits);
        // A null cost list and a null fixed cost leave the copied values as they are.
        ApplyCostiEdits(conn, tx, newId, actingUserId, edits.Costi, edits.CostoFisso);
        // Runs only after the cost edits, so the total zeroed in the header copy reflects the
        // final cost rows.
        CostiWriteRepository.RecomputeTotal(conn, tx, newId);

        // 4) Riferimenti (copia dall'evento o dal template) + cdata.
        var sc = src.ID_TEMPLATE_EVENTO is { } ti ? _creation.LoadModello(conn, tx, ti) : null;
        // referenceResults (srcToNew reale) per il reconcile dei riferimenti
        // editati; il ramo template lo lascia vuoto.
        var referenceResults = new Dictionary<int, int>();
        // Copying from the source fills the map used by the reference overlay. Otherwise
        // references come from the template when there is one, and the map stays empty. The
        // overlay runs after either branch because it reconciles against the references already on
        // the new event.
        if (opts.CopyRiferimenti)
            referenceResults = CopyRiferimentiFromEvent(conn, tx, sourceId, newId);
        else if (sc is not null)
            _creation.CopyRiferimentiFromTemplate(conn, tx, newId, sc);
        // Overlay editing riferimenti (opzionale): sostituisce quelli copiati.
        if (edits.Riferimenti is not null)
            ApplyRiferimentiDesired(conn, tx, newId, referenceResults, edits.Riferimenti);
        // Custom data follows the same choice: copy from the source event, else from the template,
        // else nothing.
        if (opts.CopyCdata) CopyCdataFromEvent(conn, tx, sourceId, newId);
        else if (sc is not null) _creation.CopyCdataFromTemplate(conn, tx, newId, sc);

        // (8) regenerateEventAlert: le notifiche delle disposizioni nuove
        //   (le copie NOTIFY_* riferivano agli stessi template, non anche a
        //   questo evento target).
        RegenerateNotifications(conn, tx, newId);

        // (9) Allegati: omessi da P1 (servirebbe rigenerare il FILE fisico —
        //   fase move-style, fuori portata).

        // (10) Foglio "Documenti" (quasi-master evento, KORD 14): copia le
        // righe del foglio dall'evento sorgente.
        conn.Execute(
            @"INSERT INTO EVA_DOCUMENTI (ID_EVENTO, ID_DOCUMENTO, NOTE, ID_REVISIONE)
                       SELECT @newId, ID_DOCUMENTO, NOTE, ID_REVISIONE FROM EVA_DOCUMENTI WHERE ID_EVENTO = @src",
            new { newId, src = sourceId }, tx);
        // Copies the spreadsheet data for KORD 14 from the source event to the new one within the
        // same transaction.
        SpreadsheetCopy.CopyItem(conn, tx, KordEventi, sourceId, newId);

        // (11) riepilogo stato del nuovo evento.
        DisposizioniWriteRepository.RecomputeStatus(conn, tx, newId);
        // (12) EVA_TESTATA_INFOPUBBLICHE.
        if (sc is not null) _creation.CreatePublicInfo(conn, tx, newId, sc);

        // Commit makes the whole copy permanent at once; the notification step below runs on the
        // same open connection with no transaction.
        tx.Commit();

        // P1.5 (fuori transazione): notifica "un nuovo Evento 〈nro〉 ti è stato
        // assegnato" al responsabile e all'assegnatario, come fa la creazione.
        // Best-effort, come in CreateFromModello: un'anomalia (template
        // evento/schema assente) non deve far fallire una duplica già commessa.
        try
        {
            // Re-reads the committed header so the notification uses the stored values, including
            // an edited responsible, ambito or tipology.
            var sent = conn.QueryFirstOrDefault<SentTestata>(@"
                SELECT ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, ID_UTENTE_RESP, NRO_EVENTO, DESCR_TITOLO, DATA_EVENTO
                  FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @newId", new { newId });
            // Null columns fall back to 0, the generated number, an empty title or the new date.
            if (sent is not null)
                _creation.SendCreationNotifications(conn, newId, sent.ID_CLASSE,
                    sent.ID_AMBITO ?? 0, sent.ID_TIPOLOGIA ?? 0, sent.ID_UTENTE_RESP ?? 0,
                    actingUserId, sent.NRO_EVENTO ?? nro, sent.DESCR_TITOLO ?? "", sent.DATA_EVENTO ?? newDate);
        }
        catch
        {
            // Non rilanciare: la duplica è già commessa e non va annullata per
            // un'anomalia nell'invio delle notifiche.
        }
        // Returns the new event id and the number built in CopyTestata.
        return new EventoDuplicaResult(newId, nro);
    }

    // ------------------------------------------------------------ testata

    private int CopyTestata(IDbConnection conn, IDbTransaction tx, int sourceId, SrcTestata src,
        DuplicaEdits edits, int actingUserId, DateTime newDate, out string nro)
    {
        // A source whose class is missing fails validation before any id is drawn from the
        // sequence.
        var cls = conn.QueryFirstOrDefault<ClasseNroConfig>(
            "SELECT COD_CLASSE, OPZIONI_CODICE, COD_ANNO FROM EVA_CLASSI_EVENTO WHERE ID_CLASSE = @c",
            new { c = src.ID_CLASSE }, tx)
            ?? throw ApiException.Validation("id", "Classe dell'evento non trovata: impossibile duplicare.");
        // Only trimmed, not upper-cased: "A" and "T" select a code part below, so a lower-case "a"
        // falls to the default branch and gives no code part.
        string opzioni = (cls.OPZIONI_CODICE ?? "N").Trim();
        // COD_ANNO "Y", in any case, puts the new date's year into both the counter and the
        // number.
        bool hasYear = string.Equals((cls.COD_ANNO ?? "N").Trim(), "Y", StringComparison.OrdinalIgnoreCase);

        // La numerazione del nuovo evento segue Ambito/Tipologia dell'editing
        // inline (se presenti), altrimenti quelli del sorgente.
        int? idAmbito = edits.IdAmbito ?? src.ID_AMBITO;
        // These resolved ids feed both the code lookup and the counter, so an edited Ambito or
        // Tipologia moves the new event into that numbering series.
        int? idTipologia = edits.IdTipologia ?? src.ID_TIPOLOGIA;

        // (1) sequence + (2) nro evento — sullo stesso id/anno del
        // NUOVO evento (EvaCounters tiene conto di 'Y'/'A'/'T').
        int newId = Sequences.NextId(conn, tx, "EVAN_ID_EVENTO");
        // The code part depends on the class option: "A" looks up the ambito code, "T" looks up
        // the tipology code within the class, and anything else gives none. A missing id is looked
        // up as 0.
        string? codAmbito = opzioni switch
        {
            "A" => _creation.CodAmbito(conn, tx, idAmbito ?? 0),
            "T" => _creation.CodTipologia(conn, tx, src.ID_CLASSE, idTipologia ?? 0),
            _ => null,
        };
        // The counter is keyed by class, option, year flag, ambito, tipology and the new event's
        // year, so a duplicate dated into another year counts in that year's series.
        int seq = EvaCounters.Next(conn, tx, src.ID_CLASSE, opzioni, hasYear, idAmbito, idTipologia, newDate.Year);
        // A null class code becomes an empty prefix; the year is passed only when the class uses
        // it.
        nro = NroEvento.Build((cls.COD_CLASSE ?? "").Trim(), codAmbito, hasYear ? newDate.Year : null, seq);

        // Employee linked to the acting user, stored as ID_DIP_AVVIO; the value may be null.
        int? dip = _creation.DipendenteOfUser(conn, tx, actingUserId);
        // RowCopyEngine re-interpreta il valore caricato come letterale del TIPO
        // C# della colonna target: passiamo un NUMERO/DateTime per le colonne
        // numeriche/DATETIME (non un numero come stringa).
        var overrides = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ID_EVENTO"] = newId, ["NRO_EVENTO"] = nro, ["DATA_EVENTO"] = newDate,
            ["DATA_CREAZIONE"] = DateTime.Now, ["ID_STATO_EVENTO"] = 1,
            ["ID_UTENTE_INS"] = actingUserId,
            ["ID_DIP_AVVIO"] = dip,
            ["ID_UTENTE_CHIUS"] = null, ["DATA_CHIUSURA"] = null,
            ["ID_GRAVITA"] = null, ["COSTO_TOTALE"] = 0m,
            ["DESCR_TITOLO"] = string.IsNullOrWhiteSpace(edits.Titolo)
                ? DuplicaTestataRules.CopyTitle(src.DESCR_TITOLO, sourceId, src.NRO_EVENTO)
                : edits.Titolo,
        };
        // Editing inline (opzionale): override dei campi della testata.
        // Assenti ⇒ comportamento invariato (Ambito/Tipologia/Responsabile
        // del sorgente, COSTO_FISSO copiato).
        if (edits.IdAmbito is { } ea) overrides["ID_AMBITO"] = ea;
        // The ambito and tipology overrides keep the stored header consistent with the numbering
        // computed above; the responsible override only changes the stored value.
        if (edits.IdTipologia is { } et) overrides["ID_TIPOLOGIA"] = et;
        if (edits.IdUtenteResp is { } er) overrides["ID_UTENTE_RESP"] = er;

        // Clones the single source header row with the overrides. NoFk is passed because ID_EVENTO
        // comes from the overrides, and the returned map is ignored since the rest of Duplicate
        // uses newId.
        RowCopyEngine.CopyRows(conn, tx, "EVA_TESTATA_EVENTO", "EVAN_ID_EVENTO",
            "ID_EVENTO = @id", new { id = sourceId }, overrides, NoFk, []);
        return newId;
    }

    // ------------------------------------------------------------ attività

    /// <summary>Editing inline delle disposizioni dopo la copia: aggiorna
    /// DATA_PREVISTA / ORE per attività (mapping old→new). La data sarebbe
    /// altrimenti quella ri-shiftata dalla duplica.</summary>
    private static void ApplyDisposizioniEdits(IDbConnection conn, IDbTransaction tx,
        IReadOnlyDictionary<int, int> attMap, IReadOnlyList<DispEditIn>? edits)
    {
        // A null edit list means there are no per-activity edits.
        if (edits is null) return;
        foreach (var e in edits)
        {
            if (!attMap.TryGetValue(e.IdAttivita, out int newAtt)) continue; // non copiata
            var sets = new List<string>();
            if (e.DataPrevista is not null) sets.Add("DATA_PREVISTA = @dp");
            if (e.Ore is not null) sets.Add("ORE = @ore");
            // An edit with neither a date nor hours issues no UPDATE. With only hours the
            // statement is SET ORE = @ore, while the unused @dp parameter is still bound as null.
            if (sets.Count == 0) continue;
            conn.Execute(
                "UPDATE EVA_ATTIVITA SET " + string.Join(", ", sets) + " WHERE ID_ATTIVITA = @nid",
                new { dp = e.DataPrevista, ore = e.Ore, nid = newAtt }, tx);
        }
    }

    /// <summary>Modalità "lista finale" delle disposizioni (sostituisce
    /// ApplyDisposizioniEdits). Cancella i cloni non più desiderati,
    /// aggiorna quelli che sopravvivono (date/ore/resp/function/descr),
    /// inserisce quelle di riga nuova.</summary>
    private static void ApplyDisposizioniDesired(IDbConnection conn, IDbTransaction tx,
        int newId, IReadOnlyDictionary<int, int> attMap, IReadOnlyList<DuplicaDraftDisposizione> desired,
        int actingUserId)
    {
        // The plan splits the desired list into clones to delete, clones to update keyed by their
        // new ids, and brand-new rows to insert, using the old→new activity map.
        var plan = DuplicaDraftPlan.Build(attMap, desired);

        foreach (int delId in plan.DeleteNewIds)
        {
            // Answers are deleted first, so no checklist row is left pointing at the deleted
            // activity.
            conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_ATTIVITA = @nid", new { nid = delId }, tx);
            conn.Execute("DELETE FROM EVA_ATTIVITA WHERE ID_ATTIVITA = @nid", new { nid = delId }, tx);
        }

        foreach (var (newAttId, d) in plan.Updates)
        {
            var sets = new List<string>();
            if (d.DataPrevista is not null) sets.Add("DATA_PREVISTA = @dp");
            if (d.Ore is not null) sets.Add("ORE = @ore");
            if (d.IdRespAttivita is not null) sets.Add("ID_RESP_ATTIVITA = @resp");
            // A boolean IsFunction is stored as "Y" or "N"; null leaves the column out of the SET
            // list.
            if (d.IsFunction is not null) sets.Add("IS_FUNCTION = @isFunc");
            if (d.Descr is not null) sets.Add("DESCR_ATTIVITA = @descr");
            // Null fields keep the copied value, and a desired row with no fields set issues no
            // UPDATE.
            if (sets.Count == 0) continue;
            conn.Execute(
                "UPDATE EVA_ATTIVITA SET " + string.Join(", ", sets) + " WHERE ID_ATTIVITA = @nid",
                new { dp = d.DataPrevista, ore = d.Ore, resp = d.IdRespAttivita,
                      isFunc = d.IsFunction is { } f ? (f ? "Y" : "N") : null,
                      descr = d.Descr, nid = newAttId }, tx);
        }

        // Riusa l'INSERT esistente di DisposizioniWriteRepository, nella
        // stessa transazione della duplica.
        foreach (var d in plan.Inserts)
            DisposizioniWriteRepository.Insert(conn, tx, newId, d.Form, actingUserId);
    }

    /// <summary>Costi del nuovo evento dall'editing inline: se presenti
    /// REPLACE delle righe EVA_COSTI copiate dalla sorgente, e COSTO_FISSO
    /// dell'override. Assenti ⇒ invariato.</summary>
    private static void ApplyCostiEdits(IDbConnection conn, IDbTransaction tx, int newId,
        int actingUserId, IReadOnlyList<CostoIn>? costi, decimal? costoFisso)
    {
        // A non-null list, even an empty one, replaces all copied cost rows; an empty list leaves
        // the event with no costs.
        if (costi is not null)
        {
            conn.Execute("DELETE FROM EVA_COSTI WHERE ID_EVENTO = @id", new { id = newId }, tx);
            foreach (var c in costi)
            {
                // Each inserted cost draws its own id from the cost sequence, the same sequence
                // name CopyCosti passes to RowCopyEngine.
                int idCosto = Sequences.NextId(conn, tx, "EVAN_ID_COSTO");
                conn.Execute(
                    @"INSERT INTO EVA_COSTI (ID_COSTO, ID_EVENTO, ID_TIPO_COSTO, ORE, PREZZO, NOTE, DATA_INS, ID_UTENTE_INS)
                               VALUES (@idCosto, @id, @tipo, @ore, @prezzo, @note, GETDATE(), @user)",
                    new { idCosto, id = newId, tipo = c.IdTipoCosto, ore = c.Ore, prezzo = c.Prezzo, note = c.Note, user = actingUserId }, tx);
            }
        }
        // A supplied fixed cost, including 0, overwrites the value copied with the header.
        if (costoFisso is not null)
            conn.Execute("UPDATE EVA_TESTATA_EVENTO SET COSTO_FISSO = @cf WHERE ID_EVENTO = @id",
                new { cf = costoFisso, id = newId }, tx);
    }

    private static void CopyRighe(IDbConnection conn, IDbTransaction tx, int sourceId, int newId, int actingUserId)
    {
        // Clone fisico verbatim con remap dell'evento + utente/data modifica.
        var overrides = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ID_UTENTE_INS"] = actingUserId, ["DATA_INS"] = DateTime.Now,
            ["ID_UTENTE_ULT_MOD"] = actingUserId, ["DATA_ULTIMA_MOD"] = DateTime.Now,
        };
        // The insert and modify audit fields are overridden with the acting user and the current
        // time, and ID_EVENTO is translated from the source id to the new one through RemapEvento.
        RowCopyEngine.CopyRows(conn, tx, "EVA_RIGHE_EVENTO", "EVAN_ID_RIGA_EVENTO",
            "ID_EVENTO = @id", new { id = sourceId }, overrides,
            RemapEvento(sourceId, newId), []);
    }

    /// <summary>COSTI della sorgente: clone fisico + remap ID_EVENTO
    /// (solo la FK a evento). Nessun ricalcolo di COSTO_TOTALE qui.</summary>
    private static void CopyCosti(IDbConnection conn, IDbTransaction tx, int sourceId, int newId)
    {
        // Unlike the row and activity copies, no columns are overridden here; only ID_EVENTO is
        // remapped.
        RowCopyEngine.CopyRows(conn, tx, "EVA_COSTI", "EVAN_ID_COSTO",
            "ID_EVENTO = @id", new { id = sourceId }, NoOverrides,
            RemapEvento(sourceId, newId), []);
    }

    /// <returns>map old→new ID_ATTIVITA (ordine NRO_RIGA)</returns>
    private Dictionary<int, int> CopyDisposizioni(IDbConnection conn, IDbTransaction tx,
        int sourceId, int newId, string wt, DateTime srcEventDate, DateTime newDate, int actingUserId)
    {
        // Must match Preview's filter, so the preview lists exactly the activities copied here.
        string attFilter = "ID_EVENTO = @id" + (wt == "C" ? " AND NRO_RIGA = 1" : "");
        // Niente esito né chiusura sulla copia.
        var overrides = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["DATA_EFFETTIVA"] = null, ["ESITO"] = null, ["ID_RESULT"] = null,
            ["NOTE_CHIUSURA"] = null, ["ID_UTENTE_CHIUSURA"] = null,
            ["ID_UTENTE_INS"] = actingUserId, ["DATA_INS"] = DateTime.Now,
            ["ID_UTENTE_ULT_MOD"] = actingUserId, ["DATA_ULTIMA_MOD"] = DateTime.Now,
        };
        // Outcome and closure fields are cleared and the audit fields reset. The returned map
        // pairs each copied source ID_ATTIVITA with its new id.
        var attMap = RowCopyEngine.CopyRows(conn, tx, "EVA_ATTIVITA", "EVAN_ID_ATTIVITA",
            attFilter, new { id = sourceId }, overrides, RemapEvento(sourceId, newId), []);
        // When no activities are copied there are no dates to shift and the map is empty, which
        // also makes CopyChecklist return early.
        if (attMap.Count == 0) return attMap;

        // DATA_PREVISTA shift preserving relative gap.
        var srcRows = conn.Query<SrcDisposizione>(
            "SELECT ID_ATTIVITA, NRO_RIGA, DATA_PREVISTA, DELAY_DAYS FROM EVA_ATTIVITA WHERE " + attFilter + " ORDER BY NRO_RIGA",
            new { id = sourceId }, tx).ToList();
        // Source activities with at least one checklist answer are marked "A" on the copy; the
        // others get "N".
        var answered = conn.Query<int>( // criterio three-phase (CONCEPTS.md)
            "SELECT DISTINCT ID_ATTIVITA FROM EVA_DOMANDE_EVENTO WHERE ID_EVENTO = @id AND ID_ATTIVITA IS NOT NULL",
            new { id = sourceId }, tx).ToHashSet();

        int delacc = 0;
        foreach (var src in srcRows)
        {
            delacc += src.DELAY_DAYS ?? 0;
            // Dates are recomputed from the source rows, not the clones, and written onto the
            // clone found through the map.
            DateTime m = DuplicaTestataRules.RecomputeDataPrevista(wt, srcEventDate, src.DATA_PREVISTA, newDate, delacc);
            string stato = answered.Contains(src.ID_ATTIVITA) ? "A" : "N";
            // This second pass overwrites the DATA_PREVISTA cloned by RowCopyEngine and sets
            // STATO_CKL.
            conn.Execute(
                "UPDATE EVA_ATTIVITA SET DATA_PREVISTA = @dp, STATO_CKL = @ckl WHERE ID_ATTIVITA = @nid",
                new { dp = m, ckl = stato, nid = attMap[src.ID_ATTIVITA] }, tx);
        }
        return attMap;
    }

    private static void CopyChecklist(IDbConnection conn, IDbTransaction tx,
        int sourceId, int newId, IReadOnlyDictionary<int, int> attMap, bool copyNote)
    {
        // Returning early when there are no activities also avoids running an empty IN list.
        if (attMap.Count == 0) return;
        // ID_EVA_RESULTS_TYPE/ID_EVENTO_CHILD ⇒ NULL.
        var overrides = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ID_EVA_RESULTS_TYPE"] = null, ["ID_EVENTO_CHILD"] = null,
        };
        // With the note option off, the copied answers get a null NOTE.
        if (!copyNote) overrides["NOTE"] = null;
        // Both foreign keys are translated: the event id to the new event, and each activity id
        // through the activity map.
        var fk = new Dictionary<string, IReadOnlyDictionary<int, int>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ID_EVENTO"] = new Dictionary<int, int> { [sourceId] = newId },
            ["ID_ATTIVITA"] = attMap,
        };
        // Dapper expands @attIds into one parameter per source activity id, so only answers of
        // copied activities are cloned; answers with a null ID_ATTIVITA never match IN and are not
        // copied.
        RowCopyEngine.CopyRows(conn, tx, "EVA_DOMANDE_EVENTO", "EVAN_ID_DOMANDA_EVENTO",
            "ID_EVENTO = @id AND ID_ATTIVITA IN @attIds",
            new { id = sourceId, attIds = attMap.Keys.ToArray() }, overrides, fk, []);
    }

    // ---------------------------------------------------------- riferimenti/cdata

    private static Dictionary<int, int> CopyRiferimentiFromEvent(IDbConnection conn, IDbTransaction tx, int sourceId, int newId)
    {
        // Copia DIRETTA dei riferimenti dall'evento sorgente (escludendo i
        // template) con tutti i loro valori.
        var map = new Dictionary<int, int>(); // old→new ID riferimento
        // The query result is materialized with ToList before the loop, so the inserts below run
        // on the connection only after the reader is finished.
        foreach (var row in conn.Query(@"
            SELECT r.ID_EVA_REFERENCES, r.ID_EVA_REFERENCE_TYPES, r.ID_FOR_ALL, r.ID_CONTATTO
              FROM EVA_REFERENCES r
              JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
             WHERE r.ID_EVENTO = @sourceId AND r.IS_MODELLO = 'N' AND t.MODULE_KORD_ID = @kord
             ORDER BY r.ID_EVA_REFERENCES", new { sourceId, kord = KordEventi }, tx, buffered: true)
            .Select(row => ((IDictionary<string, object?>)row).AsDict()).ToList())
        {
            // A null source reference id reads as 0.
            int srcRef = Cols.IntOr(row, "ID_EVA_REFERENCES", 0);
            // Each copied reference gets a fresh id, and IS_MODELLO is forced to 'N' on insert.
            int newRefId = Sequences.NextId(conn, tx, "EVAN_ID_EVA_REFERENCES");
            conn.Execute(@"
                INSERT INTO EVA_REFERENCES
                  (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
                VALUES (@newRefId, @typeId, @newId, @destId, @contactId, 'N')",
                new { newRefId, typeId = Cols.Integer(row, "ID_EVA_REFERENCE_TYPES"), newId,
                      destId = Cols.Integer(row, "ID_FOR_ALL"), contactId = Cols.Integer(row, "ID_CONTATTO") }, tx);
            // For every value table, the rows are copied with the same cdata field id and
            // re-pointed at the new reference.
            foreach (var table in RefValueTables.All)
            {
                conn.Execute(
                    $@"INSERT INTO {table} (ID_EVA_REF_CDATA, ID_EVA_REFERENCES, VALUE)
                       SELECT ID_EVA_REF_CDATA, @newRefId, VALUE FROM {table} WHERE ID_EVA_REFERENCES = @oldRefId",
                    new { newRefId, oldRefId = srcRef }, tx);
            }
            // Recorded so ApplyRiferimentiDesired can match edited references to their copies.
            map[srcRef] = newRefId;
        }
        return map;
    }

    /// <summary>Overlay editing riferimenti (spec duplica_editor_v2 §3.4-bis).
    /// Reconcile per IDENTITÀ del riferimento:
    /// Update ⇒ UpdateReference+WriteValue in-place (ID stabile);
    /// riferimento MANCANTE ⇒ DeleteReference(id, tutte le VALUE_TABLES);
    /// Insert ⇒ InsertReference+WriteValue.</summary>
    private void ApplyRiferimentiDesired(IDbConnection conn, IDbTransaction tx,
        int newId, IReadOnlyDictionary<int, int> srcToNew, IReadOnlyList<DuplicaDraftRiferimento> desired)
    {
        // Reads the references now on the new event, using the same KORD 14 and non-template
        // filter as the copy from the source.
        var existing = conn.Query<int>(@"
            SELECT r.ID_EVA_REFERENCES
              FROM EVA_REFERENCES r
              JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
             WHERE r.ID_EVENTO = @newId AND r.IS_MODELLO = 'N' AND t.MODULE_KORD_ID = @kord
             ORDER BY r.ID_EVA_REFERENCES", new { newId, kord = KordEventi }, tx, buffered: true).ToList();
        // The plan is built from these existing ids, the source-to-new map and the desired list.
        var plan = DuplicaRiferimentiPlan.Build(srcToNew, existing, desired);

        // Updates keep the reference id; a null Values list writes no values.
        foreach (var (id, d) in plan.Updates)
        {
            _riferimenti.UpdateReference(id, d.IdDestRecord, d.IdContatto, conn, tx);
            foreach (var v in d.Values ?? [])
                RiferimentiWriteRepository.WriteValue(id, v, conn, tx);
        }
        // Each removed reference is deleted across all value tables.
        foreach (int delId in plan.DeleteNewIds)
            _riferimenti.DeleteReference(delId, RefValueTables.All, conn, tx);
        // New references are inserted as non-template rows of the new event, and their values are
        // written under the returned id.
        foreach (var d in plan.Inserts)
        {
            int newRefId = _riferimenti.InsertReference(d.IdReferenceType,
                newId, d.IdDestRecord, d.IdContatto, false, conn, tx);
            foreach (var v in d.Values ?? [])
                RiferimentiWriteRepository.WriteValue(newRefId, v, conn, tx);
        }
    }

    private static void CopyCdataFromEvent(IDbConnection conn, IDbTransaction tx, int sourceId, int newId)
    {
        // One INSERT...SELECT runs per value table, one table per CdataType value.
        foreach (string table in Enum.GetValues<CdataType>().Select(t => t.ValueTable()))
        {
            // Only values in sections belonging to KORD 14 are copied, template-flagged values are
            // skipped, and the copies are stored with ISMODELLO 'N'.
            conn.Execute(
                $@"INSERT INTO {table} (ID_CDATA_FLD, ID_MODULE_REC_ID, VALUE, ISMODELLO)
                   SELECT v.ID_CDATA_FLD, @newId, v.VALUE, 'N'
                     FROM {table} v
                     JOIN CDATA_FIELDS f ON f.ID_CDATA_FLD = v.ID_CDATA_FLD
                     JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
                    WHERE v.ID_MODULE_REC_ID = @sourceId AND s.KORD_APP = @kord
                      AND (v.ISMODELLO IS NULL OR v.ISMODELLO <> 'Y')",
                new { newId, sourceId, kord = KordEventi }, tx);
        }
    }

    /// <summary>Ri-deriva le notifiche delle disposizioni copiate dalle
    /// stesse NOTIFY_* copiate, riusando LA stessa sync del
    /// salva-disposizione (DisposizioniWriteRepository): una sola fonte,
    /// niente divergenza.</summary>
    private void RegenerateNotifications(IDbConnection conn, IDbTransaction tx, int newId)
    {
        // Reads every activity the new event has at this point, so clones removed by the
        // final-list edit are gone and newly inserted rows are included.
        var atts = conn.Query<SrcNotify>(@"
            SELECT ID_ATTIVITA, ID_RESP_ATTIVITA, IS_FUNCTION,
                   NOTIFY_RESPONSIBLE, NOTIFY_EXECUTOR, NOTIFY_INS_USER, NOTIFY_PER_REFERENCE, NOTIFY_CLIFOR_REFERENCE,
                   NOTIFY_INADVANCE, NOTIFY_ADVANCE_DAYS, NOTIFY_DELAYS, NOTIFY_DELAYS_DAYS,
                   NOTIFY_DELAYS_CONTINUE, NOTIFY_DELAYS_CONTINUE_DAYS, NOTIFY_ONCLOSE, NOTIFY_ONEXECUTION
              FROM EVA_ATTIVITA WHERE ID_EVENTO = @newId", new { newId }, tx);
        foreach (var a in atts)
        {
            // Stesso mapping del salva-disposizione: forma completa, i campi
            // che la sync non consulta restano vuoti.
            var form = new EventoDisposizioneForm(
                null, null, null, 0,
                a.ID_RESP_ATTIVITA,
                IsY(a.IS_FUNCTION),
                null, null, false,
                IsY(a.NOTIFY_RESPONSIBLE), IsY(a.NOTIFY_EXECUTOR),
                IsY(a.NOTIFY_INS_USER), IsY(a.NOTIFY_PER_REFERENCE),
                IsY(a.NOTIFY_CLIFOR_REFERENCE), null,
                IsY(a.NOTIFY_INADVANCE), a.NOTIFY_ADVANCE_DAYS,
                IsY(a.NOTIFY_DELAYS), a.NOTIFY_DELAYS_DAYS,
                IsY(a.NOTIFY_DELAYS_CONTINUE), a.NOTIFY_DELAYS_CONTINUE_DAYS,
                IsY(a.NOTIFY_ONCLOSE), IsY(a.NOTIFY_ONEXECUTION));
            // The form carries only the responsible, the function flag and the notify settings.
            // Each flag maps through IsY, so a stored "y" also counts as set.
            _disp.SyncDispositionNotifications(conn, tx, newId, a.ID_ATTIVITA, form);
        }
    }

    /// <summary>
    /// Shared empty overrides for copies that change no column.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> NoOverrides = new Dictionary<string, object?>();

    /// <summary>
    /// Shared empty foreign-key map for copies whose only key comes from an override.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> NoFk =
        new Dictionary<string, IReadOnlyDictionary<int, int>>();

    /// <summary>
    /// Builds a new case-insensitive map that translates ID_EVENTO from the source id to the new
    /// id, for copies whose rows hang off the event.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<int, int>> RemapEvento(int sourceId, int newId) =>
        new(StringComparer.OrdinalIgnoreCase) { ["ID_EVENTO"] = new Dictionary<int, int> { [sourceId] = newId } };

    // Anteprima sola lettura: tipi Dapper-mappati (no dynamic). Le chiavi
    // sono i nomi delle colonne della query.
    private sealed class PrevDisp
    {
        public int ID_ATTIVITA { get; set; }
        public int NRO_RIGA { get; set; }
        public string? DESCR_ATTIVITA { get; set; }
        public System.DateTime DATA_PREVISTA { get; set; }
        public int? DELAY_DAYS { get; set; }
        public decimal ORE { get; set; }
    }

    private sealed class PrevCosto
    {
        public int? ID_TIPO_COSTO { get; set; }
        public decimal ORE { get; set; }
        public decimal PREZZO { get; set; }
        public string? NOTE { get; set; }
    }

    // Tipi Dapper-mappati per evitare dynamic.
    private sealed class SrcTestata
    {
        /// <summary>
        /// A non-null template id makes Duplicate load the template used for the reference, cdata
        /// and public info steps.
        /// </summary>
        public int? ID_TEMPLATE_EVENTO { get; set; }
        /// <summary>
        /// Non-nullable; it drives the class lookup and the counter.
        /// </summary>
        public int ID_CLASSE { get; set; }
        public int? ID_AMBITO { get; set; }
        public int? ID_TIPOLOGIA { get; set; }
        public string? WORKFLOW_TYPE { get; set; }
        public string? NRO_EVENTO { get; set; }
        /// <summary>
        /// May be null; Preview and Duplicate then shift dates from the new date.
        /// </summary>
        public DateTime? DATA_EVENTO { get; set; }
        public string? DESCR_TITOLO { get; set; }
    }

    private sealed class ClasseNroConfig
    {
        /// <summary>
        /// All three may be null; CopyTestata trims them and treats a null option or year flag as
        /// "N".
        /// </summary>
        public string? COD_CLASSE { get; set; }
        public string? OPZIONI_CODICE { get; set; }
        public string? COD_ANNO { get; set; }
    }

    private sealed class SrcDisposizione
    {
        public int ID_ATTIVITA { get; set; }
        public int NRO_RIGA { get; set; }
        public DateTime DATA_PREVISTA { get; set; }
        public int? DELAY_DAYS { get; set; }
    }

    private sealed class SentTestata
    {
        public int ID_CLASSE { get; set; }
        public int? ID_AMBITO { get; set; }
        public int? ID_TIPOLOGIA { get; set; }
        /// <summary>
        /// A null responsible is sent to the notification as 0.
        /// </summary>
        public int? ID_UTENTE_RESP { get; set; }
        public string? NRO_EVENTO { get; set; }
        public string? DESCR_TITOLO { get; set; }
        public DateTime? DATA_EVENTO { get; set; }
    }

    private sealed class SrcNotify
    {
        public int ID_ATTIVITA { get; set; }
        public int? ID_RESP_ATTIVITA { get; set; }
        /// <summary>
        /// Stored as text flags and converted through IsY.
        /// </summary>
        public string? IS_FUNCTION { get; set; }
        public string? NOTIFY_RESPONSIBLE { get; set; }
        public string? NOTIFY_EXECUTOR { get; set; }
        public string? NOTIFY_INS_USER { get; set; }
        public string? NOTIFY_PER_REFERENCE { get; set; }
        public string? NOTIFY_CLIFOR_REFERENCE { get; set; }
        public string? NOTIFY_INADVANCE { get; set; }
        /// <summary>
        /// Day counts are passed to the form as they are, null included.
        /// </summary>
        public int? NOTIFY_ADVANCE_DAYS { get; set; }
        public string? NOTIFY_DELAYS { get; set; }
        public int? NOTIFY_DELAYS_DAYS { get; set; }
        public string? NOTIFY_DELAYS_CONTINUE { get; set; }
        public int? NOTIFY_DELAYS_CONTINUE_DAYS { get; set; }
        public string? NOTIFY_ONCLOSE { get; set; }
        public string? NOTIFY_ONEXECUTION { get; set; }
    }

}
