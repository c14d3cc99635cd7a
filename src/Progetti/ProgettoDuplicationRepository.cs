/*
 * Reads one project with its requirements, interfaces, phases, interface-to-phase links and review
 * rows into a ProgettoDupSource, and writes a prepared ProgettoDuplicationPlan back as a new
 * project. Every method works on the caller's connection and transaction, so LoadSource,
 * InsertGraph, ApplyHeader and the Copy methods of one duplication can share a single transaction
 * that the caller commits or rolls back. InsertGraph has to run before ApplyHeader, because
 * ApplyHeader only updates the project row that InsertGraph created. The Copy methods duplicate
 * rows keyed by the source project id, filtered by the projects module key where a table serves
 * several modules. Apart from copied references, which draw ids from a named sequence, ids come
 * from the plan.
 */
using System.Data;
using System.Globalization;

using Dapper;

using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Riferimenti;

namespace Syrilio.Progetti;

/// <summary>
/// Database access for the "duplica progetto" feature: reads a complete source
/// project and writes the new project graph.
/// </summary>
public class ProgettoDuplicationRepository
{
    // Module key of the projects module.
    private const int KordProgetti = 38;

    /// <summary>
    /// Factory used only by OpenConnection; all other methods work on a connection passed in by the
    /// caller.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    // EVA_REFERENCES.ID_EVA_REFERENCES is assigned from this named sequence.
    private const string RefSeqName = "EVAN_ID_EVA_REFERENCES";

    public ProgettoDuplicationRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns an already opened connection that this class does not dispose, so the caller owns it
    /// and must close it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        IDbConnection conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Passes the caller's connection, transaction and sequence name straight to Sequences.NextId.
    /// CopyRiferimenti calls Sequences.NextId directly, so an override of this method does not
    /// change the reference ids it allocates.
    /// </summary>
    public virtual int NextId(IDbConnection conn, IDbTransaction tx, string sequence)
        => Sequences.NextId(conn, tx, sequence);

    /// <summary>
    /// Whether PRG_PARAMETRI.DUPLICA_RESPONSABILE_FASE is 'N'.
    /// </summary>
    public virtual bool ClearResponsabileFase(IDbConnection conn, IDbTransaction tx)
    {
        // Reads at most one row. When PRG_PARAMETRI is empty, row is null and the method returns
        // false.
        dynamic? row = conn.Query(
            "SELECT TOP 1 DUPLICA_RESPONSABILE_FASE FROM PRG_PARAMETRI", transaction: tx).FirstOrDefault();
        // The value is trimmed before an ordinal, case-sensitive comparison, so "N " gives true
        // while "n", "S" or a NULL column give false.
        return row is not null && Cols.Str(((IDictionary<string, object>)row).AsDict(), "DUPLICA_RESPONSABILE_FASE")?.Trim() == "N";
    }

    /// <summary>
    /// Loads the header and all child rows of one project, each child list ordered so the plan sees
    /// them in a stable sequence. If no project row matches the id, null is returned despite the
    /// non-nullable return type, so callers must check for it.
    /// </summary>
    public virtual ProgettoDupSource LoadSource(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        dynamic? row = conn.Query(@"
            SELECT ID_PROGETTO, ID_PROGETTO_PADRE, ID_TIPO_PROGETTO, ID_TIPO_PRIORITA, ID_CONTO,
                   ID_ARTICOLO, COD_PROGETTO, DESCR_PROGETTO, ID_CARTELLA_DOC, CARTELLA_ESTERNA,
                   NOTE, NOTE_TXT, NOTE_HTML
            FROM PRG_PROGETTI WHERE ID_PROGETTO = @id",
            new { id = idProgetto }, tx).FirstOrDefault();
        // Stops before any child query runs, so a missing project costs one round trip.
        if (row is null)
        {
            return null!;
        }
        // Columns are read by name from a dictionary view of the Dapper row. The responsible
        // person and start dates are not loaded, so the new header's values for them must come
        // from the plan.
        Dictionary<string, object?> h = ((IDictionary<string, object>)row).AsDict();
        // IntOr is given 0 as its fallback for the primary key, while the other id columns go
        // through Cols.Integer.
        DupSourceHeader header = new DupSourceHeader(
            Cols.IntOr(h, "ID_PROGETTO", 0),
            Cols.Integer(h, "ID_PROGETTO_PADRE"), Cols.Integer(h, "ID_TIPO_PROGETTO"),
            Cols.Integer(h, "ID_TIPO_PRIORITA"), Cols.Integer(h, "ID_CONTO"),
            Cols.Integer(h, "ID_ARTICOLO"), Cols.Str(h, "COD_PROGETTO"),
            Cols.Str(h, "DESCR_PROGETTO"), Cols.Integer(h, "ID_CARTELLA_DOC"),
            Cols.Str(h, "CARTELLA_ESTERNA"), Cols.Str(h, "NOTE"), Cols.Str(h, "NOTE_TXT"),
            Cols.Str(h, "NOTE_HTML"));

        // Requirements are read in SEQUENZA order. The old ID_REQUISITO is kept only to identify
        // the source row; InsertGraph writes the id from the plan.
        List<DupSourceRequisito> requisiti = conn.Query(@"
            SELECT ID_REQUISITO, ID_TIPO_REQUISITO, SEQUENZA, DESCR_REQUISITO
            FROM PRG_REQUISITI WHERE ID_PROGETTO = @id ORDER BY SEQUENZA",
            new { id = idProgetto }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .Select(r => new DupSourceRequisito(Cols.IntOr(r, "ID_REQUISITO", 0),
                Cols.Integer(r, "ID_TIPO_REQUISITO"), Cols.Integer(r, "SEQUENZA"),
                Cols.Str(r, "DESCR_REQUISITO")))
            .ToList();

        // Ordered by ID_INTERF. Cost is read through Dec, so a NULL COSTO_PREVISTO stays null
        // rather than becoming 0.
        List<DupSourceInterfaccia> interfacce = conn.Query(@"
            SELECT ID_INTERF, ID_TIPO_INTERF, ID_FUNZIONE, ID_DIPENDENTE, ID_CONTO, ID_CONTATTO,
                   DESCR_INTERF, COSTO_PREVISTO
            FROM PRG_INTERFACCE WHERE ID_PROGETTO = @id ORDER BY ID_INTERF",
            new { id = idProgetto }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .Select(r => new DupSourceInterfaccia(Cols.IntOr(r, "ID_INTERF", 0),
                Cols.Integer(r, "ID_TIPO_INTERF"), Cols.Integer(r, "ID_FUNZIONE"),
                Cols.Integer(r, "ID_DIPENDENTE"), Cols.Integer(r, "ID_CONTO"),
                Cols.Integer(r, "ID_CONTATTO"), Cols.Str(r, "DESCR_INTERF"),
                Dec(r, "COSTO_PREVISTO")))
            .ToList();

        // DATA_INIZIO is used only as a tiebreaker in the ORDER BY and is not selected. RIESAME is
        // trimmed, so a padded flag such as "S " reaches the plan as "S".
        List<DupSourceFase> fasi = conn.Query(@"
            SELECT ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, ID_RESPONSABILE, VISUALIZZA_GANTT, SEQUENZA,
                   RIESAME, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO, ALTRI_COSTI, COD_FASE, LIVELLO,
                   NOTIFICA, AVANZAMENTO_MANUALE, DATA_FINE
            FROM PRG_FASI WHERE ID_PROGETTO = @id ORDER BY SEQUENZA, DATA_INIZIO",
            new { id = idProgetto }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .Select(r => new DupSourceFase(Cols.IntOr(r, "ID_FASE", 0),
                Cols.Integer(r, "ID_FASE_PADRE"), Cols.Integer(r, "ID_TIPO_FASE"),
                Cols.Integer(r, "ID_RESPONSABILE"), Cols.Str(r, "VISUALIZZA_GANTT"),
                Cols.Integer(r, "SEQUENZA"), Cols.Str(r, "RIESAME")?.Trim(),
                Cols.Str(r, "DESCR_FASE"), Dec(r, "ORE_LAVORO_PREV"), Dec(r, "COSTO_ORARIO"),
                Dec(r, "ALTRI_COSTI"), Cols.Str(r, "COD_FASE"), Cols.Integer(r, "LIVELLO"),
                Cols.Str(r, "NOTIFICA"), Cols.Str(r, "AVANZAMENTO_MANUALE"), Cols.Dt(r, "DATA_FINE")))
            .ToList();

        // Link rows have no id column of their own; they are identified by the old ID_FASE and
        // ID_INTERF, each given a fallback of 0.
        List<DupSourceInterfFase> interfFasi = conn.Query(@"
            SELECT ID_FASE, ID_INTERF, SEQUENZA, NOTE, ORE_PREVISTE
            FROM PRG_INTERF_FASI WHERE ID_PROGETTO = @id ORDER BY SEQUENZA",
            new { id = idProgetto }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .Select(r => new DupSourceInterfFase(Cols.IntOr(r, "ID_FASE", 0),
                Cols.IntOr(r, "ID_INTERF", 0), Cols.Integer(r, "SEQUENZA"),
                Cols.Str(r, "NOTE"), Dec(r, "ORE_PREVISTE")))
            .ToList();

        // Only the question part of a review row is read. Outcome and notes are not loaded, and
        // InsertGraph writes them as NULL.
        List<DupSourceRiesame> riesami = conn.Query(@"
            SELECT ID_RIGA_RIESAME, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA
            FROM PRG_RIESAMI WHERE ID_PROGETTO = @id ORDER BY ID_RIGA_RIESAME",
            new { id = idProgetto }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .Select(r => new DupSourceRiesame(Cols.IntOr(r, "ID_RIGA_RIESAME", 0),
                Cols.IntOr(r, "ID_FASE", 0), Cols.Integer(r, "NRO_RIGA"),
                Cols.Str(r, "RIFERIMENTI"), Cols.Str(r, "DESCR_DOMANDA")))
            .ToList();

        // Child lists may be empty but are never null, since each one comes from ToList.
        return new ProgettoDupSource(header, requisiti, interfacce, fasi, interfFasi, riesami);
    }

    /// <summary>
    /// Writes every new row collected in <paramref name="plan"/>, in dependency order
    /// (PRG_PROGETTI -> PRG_REQUISITI / PRG_INTERFACCE / PRG_FASI -> PRG_INTERF_FASI / PRG_RIESAMI).
    /// PRG_FASI (self-FK) is inserted in two passes so a parent always exists before its children.
    /// Caller owns the transaction.
    /// </summary>
    public virtual void InsertGraph(IDbConnection conn, IDbTransaction tx, ProgettoDuplicationPlan plan)
    {
        // The header fields come from the plan rather than the source, so the plan decides the new
        // id, code and parent before anything is written.
        DupNewHeader h = plan.Header;
        // PROF_ID = 0, PROGETTO_TIPO = 'N'; DATA_FINE and the planned dates are left NULL.
        conn.Execute(@"
            INSERT INTO PRG_PROGETTI
              (ID_PROGETTO, ID_PROGETTO_PADRE, ID_TIPO_PROGETTO, ID_RESPONSABILE, ID_CONTO,
               ID_ARTICOLO, COD_PROGETTO, DESCR_PROGETTO, DATA_INIZIO, DATA_FINE, ID_CARTELLA_DOC,
               NOTE, PROGETTO_TIPO, ID_TIPO_PRIORITA, DATA_FINE_PREV, DATA_INIZIO_PREV,
               CARTELLA_ESTERNA, PROF_ID, NOTE_TXT, NOTE_HTML)
            VALUES
              (@id, @idPadre, @idTipo, @idResp, @idConto,
               @idArticolo, @cod, @descr, @dataInizio, NULL, @idCartellaDoc,
               @note, 'N', @idPrio, NULL, NULL,
               @cartellaEsterna, 0, @noteTxt, @noteHtml)",
            new
            {
                id = h.IdProgetto, idResp = h.IdResponsabile, dataInizio = h.DataInizio,
                idPadre = h.IdProgettoPadre, idTipo = h.IdTipoProgetto, idConto = h.IdConto,
                idArticolo = h.IdArticolo, cod = h.Cod, descr = h.Descr,
                idCartellaDoc = h.IdCartellaDoc, note = h.Note, idPrio = h.IdTipoPriorita,
                cartellaEsterna = h.CartellaEsterna, noteTxt = h.NoteTxt, noteHtml = h.NoteHtml,
            },
            transaction: tx);

        // Requirements, interfaces and phases reference only the new ID_PROGETTO, so the project
        // row has to be inserted first.
        foreach (DupNewRequisito r in plan.Requisiti)
        {
            // Only the primary key is new. Type, sequence and text are copied unchanged from the
            // source row.
            conn.Execute(@"
                INSERT INTO PRG_REQUISITI (ID_REQUISITO, ID_PROGETTO, ID_TIPO_REQUISITO, SEQUENZA, DESCR_REQUISITO)
                VALUES (@id, @idProgetto, @idTipo, @sequenza, @descr)",
                new
                {
                    id = r.IdRequisito, idProgetto = h.IdProgetto, idTipo = r.Source.IdTipoRequisito,
                    sequenza = r.Source.Sequenza, descr = r.Source.DescrRequisito,
                },
                transaction: tx);
        }

        // All descriptive and cost columns are copied from the source. Only ID_INTERF and
        // ID_PROGETTO take new values.
        foreach (DupNewInterfaccia i in plan.Interfacce)
        {
            conn.Execute(@"
                INSERT INTO PRG_INTERFACCE
                  (ID_INTERF, ID_PROGETTO, ID_TIPO_INTERF, ID_FUNZIONE, ID_DIPENDENTE, ID_CONTO,
                   ID_CONTATTO, DESCR_INTERF, COSTO_PREVISTO)
                VALUES
                  (@id, @idProgetto, @idTipo, @idFunzione, @idDipendente, @idConto,
                   @idContatto, @descr, @costoPrevisto)",
                new
                {
                    id = i.IdInterf, idProgetto = h.IdProgetto, idTipo = i.Source.IdTipoInterf,
                    idFunzione = i.Source.IdFunzione, idDipendente = i.Source.IdDipendente,
                    idConto = i.Source.IdConto, idContatto = i.Source.IdContatto, descr = i.Source.DescrInterf,
                    costoPrevisto = i.Source.CostoPrevisto,
                },
                transaction: tx);
        }

        // PRG_FASI pass 1 of 2: insert every phase with ID_FASE_PADRE left NULL.
        foreach (DupNewFase f in plan.Fasi)
        {
            // Responsible person and review flag come from the plan entry rather than Source, so
            // the plan can change them. Progress is reset to 0, the suspended flag to 'N', and all
            // four date columns are NULL even though the source DATA_FINE was loaded. Because no
            // parent link is written yet, rows can be inserted in any list order.
            conn.Execute(@"
                INSERT INTO PRG_FASI
                  (ID_FASE, ID_FASE_PADRE, ID_TIPO_FASE, ID_PROGETTO, ID_RESPONSABILE, SEQUENZA,
                   VISUALIZZA_GANTT, SOSPESA, RIESAME, DATA_INIZIO_PREV, DATA_FINE_PREV, DATA_INIZIO,
                   DATA_FINE, PERC_AVANZAMENTO, DESCR_FASE, ORE_LAVORO_PREV, COSTO_ORARIO,
                   ALTRI_COSTI, COD_FASE, LIVELLO, NOTIFICA, AVANZAMENTO_MANUALE)
                VALUES
                  (@id, NULL, @idTipoFase, @idProgetto, @idResponsabile, @sequenza,
                   @visualizzaGantt, 'N', @riesame, NULL, NULL, NULL,
                   NULL, 0, @descrFase, @oreLavoroPrev, @costoOrario,
                   @altriCosti, @codFase, @livello, @notifica, @avanzamentoManuale)",
                new
                {
                    id = f.IdFase, idTipoFase = f.Source.IdTipoFase, idProgetto = h.IdProgetto,
                    idResponsabile = f.IdResponsabile, sequenza = f.Source.Sequenza,
                    visualizzaGantt = f.Source.VisualizzaGantt, riesame = f.Riesame,
                    descrFase = f.Source.DescrFase, oreLavoroPrev = f.Source.OreLavoroPrev,
                    costoOrario = f.Source.CostoOrario, altriCosti = f.Source.AltriCosti,
                    codFase = f.Source.CodFase, livello = f.Source.Livello, notifica = f.Source.Notifica,
                    avanzamentoManuale = f.Source.AvanzamentoManuale,
                },
                transaction: tx);
        }

        // PRG_FASI pass 2 of 2: set ID_FASE_PADRE remapped to the new tree.
        foreach (DupNewFase f in plan.Fasi.Where(f => f.IdFasePadre is > 0))
        {
            // Runs only for phases whose plan parent is greater than 0. A phase whose parent is
            // null or 0 keeps the NULL from pass 1 and stays a root phase.
            conn.Execute(
                "UPDATE PRG_FASI SET ID_FASE_PADRE = @padre WHERE ID_FASE = @id",
                new { padre = f.IdFasePadre, id = f.IdFase },
                transaction: tx);
        }

        // These rows point at both PRG_FASI and PRG_INTERFACCE, so they are written only after
        // both tables are filled. IdFase and IdInterf are taken from the plan entry as given.
        foreach (DupNewInterfFase e in plan.InterfacceFasi)
        {
            // Sequence, note and planned hours come from the plan entry itself, not from a nested
            // Source.
            conn.Execute(@"
                INSERT INTO PRG_INTERF_FASI (ID_PROGETTO, ID_FASE, ID_INTERF, SEQUENZA, NOTE, ORE_PREVISTE)
                VALUES (@idProgetto, @idFase, @idInterf, @sequenza, @note, @orePreviste)",
                new
                {
                    idProgetto = h.IdProgetto, idFase = e.IdFase, idInterf = e.IdInterf,
                    sequenza = e.Sequenza, note = e.Note, orePreviste = e.OrePreviste,
                },
                transaction: tx);
        }

        // Review rows reference phases, so they follow the phase inserts. Outcome type and note
        // are always written as NULL, which leaves every question in the copy unanswered.
        foreach (DupNewRiesame rv in plan.Riesami)
        {
            // ID_RIGA_RIESAME, ID_FASE and NRO_RIGA all come from the plan entry.
            conn.Execute(@"
                INSERT INTO PRG_RIESAMI
                  (ID_RIGA_RIESAME, ID_PROGETTO, ID_FASE, NRO_RIGA, RIFERIMENTI, DESCR_DOMANDA,
                   ID_TIPO_ESITO, NOTE)
                VALUES (@id, @idProgetto, @idFase, @nroRiga, @riferimenti, @descrDomanda, NULL, NULL)",
                new
                {
                    id = rv.IdRigaRiesame, idProgetto = h.IdProgetto, idFase = rv.IdFase,
                    nroRiga = rv.NroRiga, riferimenti = rv.Riferimenti, descrDomanda = rv.DescrDomanda,
                },
                transaction: tx);
        }
    }

    /// <summary>
    /// Rewrites the duplicated header's columns (code, description, type, dates, folders,
    /// HTML/plain notes, ...) from the duplication dialog.
    /// </summary>
    public virtual void ApplyHeader(IDbConnection conn, IDbTransaction tx, int id, ProgettoHeaderForm f, string noteHtml, string noteTxt)
    {
        // Overwrites the row created by InsertGraph. If no row has this id, the UPDATE affects
        // nothing and raises no error. A folder id of 0 or less is stored as NULL, and the
        // ProgettoTipo bool becomes 'Y' or 'N', replacing the 'N' that InsertGraph wrote.
        conn.Execute(@"
            UPDATE PRG_PROGETTI SET
              COD_PROGETTO = @cod, DESCR_PROGETTO = @descr, ID_TIPO_PROGETTO = @idTipoProgetto,
              ID_TIPO_PRIORITA = @idTipoPriorita, ID_RESPONSABILE = @idResponsabile, ID_CONTO = @idConto,
              ID_ARTICOLO = @idArticolo, DATA_INIZIO_PREV = @dataInizioPrev, DATA_FINE_PREV = @dataFinePrev,
              DATA_INIZIO = @dataInizio, DATA_FINE = @dataFine, CARTELLA_ESTERNA = @cartellaEsterna,
              ID_CARTELLA_DOC = @idCartellaDoc, PROGETTO_TIPO = @progettoTipo, NOTE_HTML = @noteHtml, NOTE_TXT = @noteTxt
            WHERE ID_PROGETTO = @id",
            new
            {
                id, cod = f.Cod, descr = f.Descr, idTipoProgetto = f.IdTipoProgetto,
                idTipoPriorita = f.IdTipoPriorita, idResponsabile = f.IdResponsabile, idConto = f.IdConto,
                idArticolo = f.IdArticolo, dataInizioPrev = f.DataInizioPrev, dataFinePrev = f.DataFinePrev,
                dataInizio = f.DataInizio, dataFine = f.DataFine, cartellaEsterna = f.CartellaEsterna,
                idCartellaDoc = f.IdCartellaDoc is > 0 ? f.IdCartellaDoc : null,
                progettoTipo = f.ProgettoTipo ? "Y" : "N", noteHtml, noteTxt,
            },
            transaction: tx);
    }

    /// <summary>
    /// Copies the project's documents link (PRG_DOCUMENTI) verbatim onto the new project.
    /// </summary>
    public virtual void CopyDocCollegati(IDbConnection conn, IDbTransaction tx, int idSorgente, int idNuovo)
    {
        // A single INSERT ... SELECT that copies every document link row of the source, keeping
        // document, revision and note. A source with no links inserts nothing.
        conn.Execute(@"
            INSERT INTO PRG_DOCUMENTI (ID_PROGETTO, ID_DOCUMENTO, NOTE, ID_REVISIONE)
            SELECT @idNuovo, ID_DOCUMENTO, NOTE, ID_REVISIONE
            FROM PRG_DOCUMENTI WHERE ID_PROGETTO = @idSorgente",
            new { idNuovo, idSorgente }, tx);
    }

    public virtual void CopySpreadsheet(IDbConnection conn, IDbTransaction tx, int idSorgente, int idNuovo)
    {
        // Delegates to SpreadsheetCopy with the projects module key, so the spreadsheet item is
        // looked up under the projects module.
        SpreadsheetCopy.CopyItem(conn, tx, KordProgetti, idSorgente, idNuovo);
    }

    /// <summary>
    /// Copies the project's EVA_REFERENCES rows (non-model rows of the projects module) and their
    /// value tables onto the new project, giving each copied reference a new id.
    /// </summary>
    public virtual void CopyRiferimenti(IDbConnection conn, IDbTransaction tx, int idSorgente, int idNuovo)
    {
        // Snapshot first: the loop body issues its own statements on the same connection.
        foreach (Dictionary<string, object?> r in conn.Query(@"
            SELECT r.ID_EVA_REFERENCES, r.ID_EVA_REFERENCE_TYPES, r.ID_FOR_ALL, r.ID_CONTATTO
            FROM EVA_REFERENCES r
            JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
            WHERE r.ID_EVENTO = @idSorgente AND r.IS_MODELLO = 'N' AND t.MODULE_KORD_ID = @kord
            ORDER BY r.ID_EVA_REFERENCES",
            new { idSorgente, kord = KordProgetti }, tx)
            .Select(row => ((IDictionary<string, object>)row).AsDict())
            .ToList())
        {
            // The old reference id is kept so its value rows can be found after the new reference
            // exists.
            int srcRef = Cols.IntOr(r, "ID_EVA_REFERENCES", 0);
            // Each copied reference takes its own sequence value. With three source references,
            // three ids are drawn in ID_EVA_REFERENCES order.
            int newRef = Sequences.NextId(conn, tx, RefSeqName);

            // The new reference keeps type, recipient and contact, moves to the new project, and
            // is marked as a non-model row like the rows it was selected from.
            conn.Execute(@"
                INSERT INTO EVA_REFERENCES
                  (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
                VALUES (@newRefId, @typeId, @idNuovo, @destId, @contactId, 'N')",
                new
                {
                    newRefId = newRef, typeId = Cols.Integer(r, "ID_EVA_REFERENCE_TYPES"),
                    idNuovo, destId = Cols.Integer(r, "ID_FOR_ALL"), contactId = Cols.Integer(r, "ID_CONTATTO"),
                },
                transaction: tx);

            // For each value table, every value row of the old reference is copied under the new
            // reference id with the same ID_EVA_REF_CDATA. This runs after the reference insert,
            // so the new parent row already exists.
            foreach (string table in RefValueTables.All)
            {
                // table comes from RefValueTables' fixed list, not user input.
                conn.Execute($@"INSERT INTO {table} (ID_EVA_REF_CDATA, ID_EVA_REFERENCES, VALUE)
                       SELECT ID_EVA_REF_CDATA, @newRefId, VALUE FROM {table} WHERE ID_EVA_REFERENCES = @oldRefId",
                    new { newRefId = newRef, oldRefId = srcRef }, tx);
            }
        }
    }

    /// <summary>
    /// Copies the project's custom-data values (one value table per <see cref="CdataType"/>) onto the
    /// new project as new rows, skipping spreadsheet-model rows (ISMODELLO = 'Y').
    /// </summary>
    public virtual void CopyCustomData(IDbConnection conn, IDbTransaction tx, int idSorgente, int idNuovo)
    {
        // One INSERT ... SELECT per CdataType value table. The joins through CDATA_FIELDS and
        // CDATA_SECTIONS restrict the copy to fields of the projects module, so another module's
        // record with the same id is not copied. The explicit IS NULL test is needed because in
        // SQL "ISMODELLO <> 'Y'" is not true for NULL, and without it rows with a NULL flag would
        // be skipped. Copied rows are always marked 'N'.
        foreach (string table in Enum.GetValues<CdataType>().Select(t => t.ValueTable()))
        {
            // table comes from CdataType's fixed enum mapping, not user input.
            conn.Execute($@"INSERT INTO {table} (ID_CDATA_FLD, ID_MODULE_REC_ID, VALUE, ISMODELLO)
                   SELECT v.ID_CDATA_FLD, @idNuovo, v.VALUE, 'N'
                   FROM {table} v
                   JOIN CDATA_FIELDS f ON f.ID_CDATA_FLD = v.ID_CDATA_FLD
                   JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
                   WHERE v.ID_MODULE_REC_ID = @idSorgente AND s.KORD_APP = @kord
                     AND (v.ISMODELLO IS NULL OR v.ISMODELLO <> 'Y')",
                new { idNuovo, idSorgente, kord = KordProgetti }, tx);
        }
    }

    /// <summary>
    /// Returns null when the column is missing or NULL. Otherwise it converts with the invariant
    /// culture, so a string value "12.5" becomes 12.5m whatever the thread culture is.
    /// </summary>
    private static decimal? Dec(IDictionary<string, object?> r, string col)
        => r.TryGetValue(col, out object? v) && v is not null
            ? Convert.ToDecimal(v, CultureInfo.InvariantCulture)
            : null;
}
