/*
 * Data access for maintenance interventions stored in MAN_TESTATA_OPERAZIONI, using Dapper over
 * connections from IDbConnectionFactory. It builds unsaved drafts and full detail views, creates,
 * closes, reopens and deletes interventions, and edits their cost rows and checklists. Read paths
 * turn dynamic rows into dictionaries through Row and the small Str/Int/Dec helpers, then map them
 * onto InterventoDetail and its option lists. Each public write opens its own connection and
 * transaction, locks the header or program row with UPDLOCK before checking state, and commits
 * only after every step has run, so a thrown ApiException leaves nothing written. Closing chains
 * checklist reconcile or replace, the material checklist, the header update, then program
 * rescheduling and notifications, while cost and checklist edits compare column-based version
 * tokens to catch concurrent changes.
 */
using System.Data;
using System.Globalization;
using System.Net;
using Dapper;
using Syrilio.AltreAnagrafiche;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Riferimenti;

namespace Syrilio.Interventi;

public partial class InterventiRepository
{
    /// <summary>
    /// Module key written into KORD_APP, ID_ORIGINE and MODULE_KORD_ID filters and passed to
    /// QappDataLinks, so documents, custom data, history and links are scoped to interventions by
    /// this value.
    /// </summary>
    private const int Kord = 23;
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Reference writer used by DeleteCascade to remove each linked reference; when the constructor
    /// receives none it builds one on the same connection factory.
    /// </summary>
    private readonly RiferimentiWriteRepository _refs;
    /// <summary>
    /// Error code of the 409 that ReconcileChecklist throws in strict mode, on the close path, when
    /// the stored checklist no longer matches the rows the client had loaded; public so callers can
    /// recognise it.
    /// </summary>
    public const string ChecklistChangedCode = "CHECKLIST_CHANGED";
    internal const string ChecklistChangedMessage = "La check list è stata modificata da un altro utente mentre chiudevi l'intervento: è stata ricaricata, verificala e conferma di nuovo.";
    /// <summary>
    /// The eight custom-data value tables that DeleteCascade clears for the intervention's record,
    /// one DELETE statement per table.
    /// </summary>
    private static readonly string[] CdataValueTables = ["CDATA_BOOLEAN_VALUES", "CDATA_COMBO_VALUES", "CDATA_DATE_VALUES", "CDATA_FLOAT_VALUES", "CDATA_INTEGER_VALUES", "CDATA_MEMO_VALUES", "CDATA_TEXT_VALUES", "CDATA_MODULE_VALUES"];
    /// <summary>
    /// The eight custom-data history value tables; DeleteCascade empties them twice, once through
    /// the intervention's history lists and once through its checklist questions.
    /// </summary>
    private static readonly string[] CdataHistTables = ["CDATA_HIST_BOOLEAN_VALUES", "CDATA_HIST_COMBO_VALUES", "CDATA_HIST_DATE_VALUES", "CDATA_HIST_FLOAT_VALUES", "CDATA_HIST_INTEGER_VALUES", "CDATA_HIST_MEMO_VALUES", "CDATA_HIST_MODULE_VALUES", "CDATA_HIST_TEXT_VALUES"];

    /// <summary>Nomi dei campi del form dell'intervento → etichette italiane.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["TipoOperazioneId"] = "Tipo", ["Data"] = "Data richiesta", ["OraRichiesta"] = "Ora richiesta",
        ["DataPrevista"] = "Data prevista", ["DataFinePrevista"] = "Data fine prevista", ["DataInizioEffettivo"] = "Data inizio effettivo",
        ["DataEsecuzione"] = "Data esecuzione", ["OraEsecuzione"] = "Ora esecuzione", ["EsecutoreId"] = "Esecutore",
        ["ResponsabileId"] = "Responsabile", ["FornitoreId"] = "Fornitore", ["RichiedenteId"] = "Richiedente", ["AttuazioneId"] = "Attuazione",
        ["Titolo"] = "Titolo", ["DescrizioneHtml"] = "Descrizione", ["CostoFisso"] = "Costo fisso", ["OrePreviste"] = "Ore previste",
        ["OreEffettive"] = "Ore effettive", ["OraInizio"] = "Ora inizio", ["OraFine"] = "Ora fine",
    };

    /// <summary>Colonne del costo confrontate in scrittura.</summary>
    public static readonly IReadOnlyList<string> CostVersionColumns =
        ["ID_ARTICOLO", "ID_MAN_TIPO_COSTO", "DATA", "DESCR_COSTO", "COD_UM", "PREZZO", "QTA", "ID_DIPENDENTE"];

    /// <summary>
    /// Built once from CostVersionColumns, so the columns loaded for the version check are exactly
    /// the ones compared; ID_TESTATA_OP is added for the ownership test. UPDLOCK with ROWLOCK holds
    /// the cost row until the transaction ends, so a second writer waits instead of comparing
    /// against a stale copy.
    /// </summary>
    private static readonly string CostLoadForWriteSql =
        "SELECT ID_TESTATA_OP, " + string.Join(", ", CostVersionColumns) +
        " FROM MAN_COSTI WITH (UPDLOCK, ROWLOCK) WHERE ID_MAN_COSTO=@costId";

    /// <summary>
    /// Columns hashed into each checklist row's Version token; a change to any of them makes the
    /// stored token differ from the one the client saw.
    /// </summary>
    internal static readonly IReadOnlyList<string> ChecklistTokenColumns =
        ["RIFERIMENTI", "DESCR_DOMANDA", "ID_MAN_RESULTS_TYPE", "NOTE", "ID_CDATA_FLD", "MANDATORY"];
    /// <summary>
    /// First message covers a row deleted meanwhile, the second a row modified meanwhile;
    /// ReconcileChecklist throws the second when a full update touches no row.
    /// </summary>
    internal static readonly ReconcileConflictMessages ChecklistConflict = new(
        "Una riga della check list è stata eliminata da un altro utente: ricarica la check list.",
        "La check list è stata modificata da un altro utente: ricarica la check list.");
    public InterventiRepository(IDbConnectionFactory db, RiferimentiWriteRepository? refs = null)
    {
        _db = db;
        _refs = refs ?? new RiferimentiWriteRepository(db);
    }

    /// <summary>
    /// Returns null both when the intervention does not exist and when its ID_CESPITE is null.
    /// </summary>
    public virtual int? CespiteId(int id)
    {
        using var c = _db.Create();
        return c.QuerySingleOrDefault<int?>("SELECT ID_CESPITE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id });
    }

    /// <summary>Bene + stato dell'intervento.</summary>
    public virtual InterventoHead? Head(int id)
    {
        using var c = _db.Create();
        // Columns are aliased to the InterventoHead property names so Dapper maps them directly;
        // an unknown id gives null.
        return c.QuerySingleOrDefault<InterventoHead>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id });
    }

    /// <summary>
    /// Lo stato letto dentro la transazione con UPDLOCK, solo se gli interventi chiusi non sono modificabili.
    /// </summary>
    private static void EnsureNotClosed(IDbConnection conn, IDbTransaction? tx, int id, bool canEditClosed)
    {
        // When closed interventions may be edited nothing is read or locked; otherwise the state
        // read under lock is handed to ThrowIfClosed.
        if (!canEditClosed) InterventoClosedEdit.ThrowIfClosed(LockedStato(conn, tx, id), canEditClosed);
    }

    /// <summary>
    /// UPDLOCK keeps the header row locked until the caller's transaction ends. ISNULL turns a null
    /// STATO into an empty string, so a null result means only that the row is missing; AddCost
    /// relies on this to raise not found.
    /// </summary>
    private static string? LockedStato(IDbConnection conn, IDbTransaction? tx, int id)
        => conn.QuerySingleOrDefault<string>(
            "SELECT ISNULL(STATO,'') FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@id", new { id }, tx);

    /// <summary>
    /// True when the asset exists with ID_STATO_CESPITE below 9; Draft and RequireType reject the
    /// same assets with the 'dismessa' message.
    /// </summary>
    public virtual bool CanCreateExtraordinary(int cespiteId)
    {
        using var c = _db.Create();
        return c.ExecuteScalar<int>("SELECT COUNT(*) FROM CES_ANAGRAFICA WHERE ID_CESPITE=@cespiteId AND ID_STATO_CESPITE<9",
            new { cespiteId }) > 0;
    }

    public virtual InterventoFornitoriResult FindFornitori(VisibilityContext visibility, string? search, int take = 1000)
    {
        using var c = _db.Create();
        // take is clamped before use, so the SQL TOP always receives a value from 1 to 1000.
        take = NormalizeFornitoriTake(take);
        // The search text is trimmed and wrapped in % so it matches anywhere in code, company
        // name, town or account type; a null or blank search matches every row.
        string pattern = "%" + (search ?? string.Empty).Trim() + "%";
        // One parameter object serves both queries, including the visibility parameters added by
        // the context.
        var p = visibility.ParametersWith(new { take, pattern });
        // The count ignores take, so total can exceed the number of items returned and the caller
        // can tell the list was cut short.
        int total = c.ExecuteScalar<int>(FornitoriCountSql(visibility), p);
        // buffered: true loads every row before the mapping runs, so the connection is free again
        // before the result is built.
        var items = c.Query(FornitoriLookupSql(visibility), p, buffered: true)
            .Select(x => Row(x)!)
            .Select(r => new InterventoFornitoreOption(
                Int(r, "ID"), Str(r, "CODICE"), Str(r, "DESCR"), Str(r, "COMUNE"), Str(r, "TIPO")))
            .ToList();
        return new InterventoFornitoriResult(items, total);
    }

    /// <summary>
    /// Example: 0 becomes 1, 5000 becomes 1000, 250 stays 250.
    /// </summary>
    internal static int NormalizeFornitoriTake(int take) => Math.Clamp(take, 1, 1000);

    /// <summary>
    /// Shared FROM and WHERE for the count and the lookup, so both see the same filtered set:
    /// account types 2 and 3 only, STATO_CONTO 'C' and 'P' excluded, plus the module visibility
    /// clause on GCF.
    /// </summary>
    private static string FornitoriFromSql(VisibilityContext visibility) => $@"
            FROM GCF_ANAGRAFICA GCF
            INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GCF.PARENT_PROF_ID
            INNER JOIN GCF_TIPI_CONTO GTC ON GCF.ID_TIPO_CONTO = GTC.ID_TIPI_CLIFOR
            WHERE (GCF.COD_CONTO LIKE @pattern OR GCF.RAGIONE_SOCIALE LIKE @pattern
                   OR GCF.COMUNE LIKE @pattern OR GTC.DESCR_TIPO_CONTO LIKE @pattern)
              AND GTC.ID_TIPO_CONTO IN (2, 3)
              AND GCF.STATO_CONTO <> 'C'
              AND GCF.STATO_CONTO <> 'P'
              {ModuleVisibility.AndWhere(5, "GCF", visibility)}";

    /// <summary>
    /// COUNT(DISTINCT) matches the DISTINCT of the lookup, so joins that repeat a supplier do not
    /// inflate the total.
    /// </summary>
    internal static string FornitoriCountSql(VisibilityContext visibility) => $@"
            SELECT COUNT(DISTINCT GCF.ID_CONTO)
            {FornitoriFromSql(visibility)}";

    internal static string FornitoriLookupSql(VisibilityContext visibility) => $@"
            SELECT DISTINCT TOP (@take) GCF.ID_CONTO AS ID, GCF.COD_CONTO AS CODICE,
                   GCF.RAGIONE_SOCIALE AS DESCR, GCF.COMUNE, GTC.DESCR_TIPO_CONTO AS TIPO
            {FornitoriFromSql(visibility)}
            ORDER BY GCF.RAGIONE_SOCIALE";

    /// <summary>
    /// Builds an unsaved InterventoDetail with Id 0 for an asset. With a program it copies the
    /// plan's type, people, dates, costs, checklist and material template; without one it prepares
    /// an extraordinary intervention whose type is either requested or picked when only one exists.
    /// Nothing is written.
    /// </summary>
    public virtual InterventoDetail Draft(int cespiteId, int? programId, int userId, InterventoCapabilities capabilities, int? selectedTypeId = null, int? sourceInterventoId = null)
    {
        using var c = _db.Create();
        // Asset row with its type, location, owner and the names of its manager and referent; a
        // missing asset ends the draft with not found.
        var e = c.Query(@"SELECT CA.ID_CESPITE,CA.ID_TIPO_CESPITE,CA.ID_STATO_CESPITE,
                CA.ID_REFERENTE,CA.ID_RESPONSABILE,CA.COD_CESPITE,CA.DESCR_CESPITE,CA.NRO_IDENTIFICAZIONE,
                CT.DESCR_TIPO_CESPITE,U.DESCR_UBICAZIONE,G.RAGIONE_SOCIALE AS PROPRIETARIO,
                VB.DESCR_DIPENDENTE AS RESPONSABILE_BENE,NR.DESCR_UTENTE AS REFERENTE_BENE
            FROM CES_ANAGRAFICA CA
            JOIN CES_TIPI_CESPITE CT ON CT.ID_TIPI_INFRSTR=CA.ID_TIPO_CESPITE
            LEFT JOIN CES_TAB_UBICAZIONI U ON U.ID_UBICAZIONE=CA.ID_UBICAZIONE
            LEFT JOIN GCF_ANAGRAFICA G ON G.ID_CONTO=CA.ID_CONTO_PROPRIETA
            LEFT JOIN V_UTENTI_DIPENDENTI VB ON VB.ID_DIPENDENTE=CA.ID_RESPONSABILE
            LEFT JOIN NGT_UTENTI NR ON NR.ID_UTENTE=CA.ID_REFERENTE
            WHERE CA.ID_CESPITE=@cespiteId", new { cespiteId })
            .Select(x => Row(x)!).FirstOrDefault() ?? throw ApiException.NotFound("Altra anagrafica non trovata");
        // Only extraordinary drafts are blocked for assets at state 9 or above; a program draft on
        // the same asset is still built.
        if (programId is null && Int(e, "ID_STATO_CESPITE") >= 9)
            throw ApiException.Validation("cespiteId", "Non è possibile inserire un intervento per un'anagrafica dismessa");
        // Local time; it supplies the default request date and the hh:mm request time.
        var now = DateTime.Now;
        // A source intervention must exist, belong to the same asset and may only seed an
        // extraordinary draft; the checks run in that order, so an unknown id reports not found
        // before anything else.
        if (sourceInterventoId is int originId)
        {
            int? originCespiteId = c.QuerySingleOrDefault<int?>(
                "SELECT ID_CESPITE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@sourceId", new { sourceId = originId });
            if (originCespiteId is null) throw ApiException.NotFound("Intervento di origine non trovato");
            if (originCespiteId != cespiteId)
                throw ApiException.Validation("sourceInterventoId", "L'intervento di origine non appartiene al bene selezionato");
            if (programId is not null)
                throw ApiException.Validation("sourceInterventoId", "Da un intervento esistente si può creare soltanto un intervento straordinario");
        }
        // Starting form with today's date and time as the request moment; the program or type
        // branch below overwrites fields.
        var form = new InterventoForm
        {
            CespiteId = cespiteId, ProgrammaId = programId, SourceInterventoId = sourceInterventoId,
            Data = Iso(now), OraRichiesta = now.ToString("HH:mm", CultureInfo.InvariantCulture),
        };
        string? typeDescription = null;
        InterventoProgramInfo? program = null;
        decimal expectedCost = 0;
        bool checklistAcceptAll = false;
        // Program branch: the plan must belong to the asset and be a leaf plan with IS_FATHER 'N',
        // otherwise not found.
        if (programId is int prg)
        {
            var r = c.Query(@"SELECT P.*,T.DESCR_TIPO_OPERAZIONE,T.DEF_ALGORITHM_INDEX,
                    dbo.sf_GetMaxDATA_EXEC(P.ID_PROG_OPERAZIONE) AS LAST_DATA_EXEC,
                    P.COSTO_FISSO AS COSTO_PREVISTO,U.COD_UM
                FROM MAN_PRG_OPERAZIONI P
                JOIN MAN_TIPI_OPERAZIONI T ON T.ID_TIPO_OPERAZIONE=P.ID_TIPO_OPERAZIONE
                LEFT JOIN MAN_UM U ON U.ID_UM=P.ID_UM
                WHERE P.ID_CESPITE=@cespiteId AND P.ID_PROG_OPERAZIONE=@prg AND P.IS_FATHER='N'",
                new { cespiteId, prg }).Select(x => Row(x)!).FirstOrDefault()
                ?? throw ApiException.NotFound("Programma non trovato");
            program = ProgramInfo(r);
            expectedCost = Dec(r, "COSTO_PREVISTO");
            // ACCEPT_ALL_MAT_CHKLIST travels to the detail unchanged; it is not applied to the
            // material rows here.
            checklistAcceptAll = Cols.IsY(r, "ACCEPT_ALL_MAT_CHKLIST");
            form.TipoOperazioneId = Int(r, "ID_TIPO_OPERAZIONE");
            form.ResponsabileId = NInt(r, "ID_RESPONSABILE");
            form.EsecutoreId = NInt(r, "ID_ESECUTORE");
            form.FornitoreId = NInt(r, "ID_CONTO_FORNITORE");
            // The title comes from the program's own title through InitialTitle with the
            // programmed flag set to true.
            form.Titolo = InterventoDraftRules.InitialTitle(true, Str(r, "DESCR_TITOLO_OPERAZIONE"));
            // Plan notes are plain text, so they are HTML-encoded before becoming the HTML
            // description; null notes give an empty description.
            form.DescrizioneHtml = WebUtility.HtmlEncode(Str(r, "NOTE") ?? "");
            // The request date takes the plan's due date when present and otherwise keeps today.
            form.Data = Iso(Value(r, "DATA_SCADENZA")) ?? form.Data;
            form.DataPrevista = Iso(Value(r, "DATA_SCADENZA"));
            int giorni = NInt(r, "GIORNI_INTERVENTO_PREVISTI") ?? 0;
            // Planned end is planned start plus GIORNI_INTERVENTO_PREVISTI days, e.g. a due date
            // plus 3; with no due date both stay null, and a missing day count adds 0.
            form.DataFinePrevista = Iso(DbDate(form.DataPrevista)?.AddDays(giorni));
            form.CostoFisso = Dec(r, "COSTO_FISSO");
            form.OrePreviste = NDec(r, "ORE_LAVORO_PREVISTE");
            // Actual hours start equal to planned hours, so closing without editing them records
            // the planned value.
            form.OreEffettive = form.OrePreviste;
            // ORA_INIZIO and ORA_FINE hold fractions of a day; Time turns them into hh:mm text.
            form.OraInizio = Time(Value(r, "ORA_INIZIO"));
            form.OraFine = Time(Value(r, "ORA_FINE"));
        }
        else
        {
            // Extraordinary branch: the requester defaults to the employee linked to the current
            // user, or null when there is none.
            form.RichiedenteId = c.QuerySingleOrDefault<int?>(
                "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@userId", new { userId });
            // Candidate types are the active, non-programmed types of the asset's type, in display
            // order.
            var types = c.Query(@"SELECT ID_TIPO_OPERAZIONE,DESCR_TIPO_OPERAZIONE,DESCR_PROPOSTA
                FROM MAN_TIPI_OPERAZIONI
                WHERE ID_TIPO_CESPITE=@typeId AND PROGRAMMATA='N' AND ATTIVO='Y'
                ORDER BY SEQUENZA,DESCR_TIPO_OPERAZIONE", new { typeId = Int(e, "ID_TIPO_CESPITE") })
                .Select(x => Row(x)!).ToList();
            // With exactly one candidate and none requested, that type is selected; with zero or
            // several the form stays without a type.
            if (selectedTypeId is null && types.Count == 1) selectedTypeId = Int(types[0], "ID_TIPO_OPERAZIONE");
            if (selectedTypeId is int typeId)
            {
                // A requested type outside the candidate list is rejected rather than silently
                // dropped.
                var r = types.FirstOrDefault(x => Int(x, "ID_TIPO_OPERAZIONE") == typeId)
                    ?? throw ApiException.Validation("tipoOperazioneId", "Tipo operazione straordinaria non valido per l'anagrafica");
                form.TipoOperazioneId = typeId;
                typeDescription = Str(r, "DESCR_TIPO_OPERAZIONE");
                form.Titolo = InterventoDraftRules.InitialTitle(false, typeDescription);
                form.DescrizioneHtml = WebUtility.HtmlEncode(Str(r, "DESCR_PROPOSTA") ?? "");
                // The responsible defaults to the asset's referent user, and the executor to that
                // user's employee when one exists.
                form.ResponsabileId = NInt(e, "ID_REFERENTE");
                if (form.ResponsabileId is int referente)
                    form.EsecutoreId = c.QuerySingleOrDefault<int?>(
                        "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@referenteId",
                        new { referenteId = referente });
            }
        }
        // Stato is 'R' when there is no planned date, which is always the case for extraordinary
        // drafts, and 'A' otherwise.
        var detail = new InterventoDetail
        {
            Id = 0,
            IdTipoCespite = Int(e, "ID_TIPO_CESPITE"),
            Stato = form.DataPrevista is null ? "R" : "A",
            Form = form,
            Cespite = (Str(e, "COD_CESPITE") + " " + Str(e, "DESCR_CESPITE")).Trim(),
            TipoCespite = Str(e, "DESCR_TIPO_CESPITE"),
            Ubicazione = Str(e, "DESCR_UBICAZIONE"),
            Proprietario = Str(e, "PROPRIETARIO"),
            NumeroIdentificazione = Str(e, "NRO_IDENTIFICAZIONE"),
            ResponsabileBene = Str(e, "RESPONSABILE_BENE"),
            ReferenteBene = Str(e, "REFERENTE_BENE"),
            ImmessoDa = c.QuerySingleOrDefault<string>("SELECT DESCR_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@userId", new { userId }),
            TipoOperazione = typeDescription,
            Program = program,
            CostoPrevisto = expectedCost,
            Capabilities = capabilities
        };
        // Option lists are limited to extraordinary types when there is no program; the selected
        // type is always included.
        FillLookups(c, detail, Int(e, "ID_TIPO_CESPITE"), form.TipoOperazioneId, programId is null);
        ApplyTypeConfiguration(c, detail, form.TipoOperazioneId);
        // Checklist and material templates exist only for program drafts; extraordinary drafts
        // start with empty lists and status 1.
        detail.Checklist = programId is int planId ? DraftChecklist(c, cespiteId, planId) : [];
        detail.ChecklistStatus = ChecklistStatus(detail.Checklist);
        detail.MaterialChecklist = programId is int planned ? DraftMaterials(c, cespiteId, planned) : [];
        detail.MaterialChecklistStatus = MaterialChecklistStatus(detail.MaterialChecklist);
        detail.MaterialChecklistAcceptAll = checklistAcceptAll;
        detail.ChecklistResults = ChecklistResults(c, Int(e, "ID_TIPO_CESPITE"));
        return detail;
    }

    /// <summary>
    /// Loads a saved intervention with asset, type, people, program and link data in one query,
    /// then adds costs, checklist, materials and option lists; an unknown id returns null.
    /// </summary>
    public virtual InterventoDetail? Detail(int id, InterventoCapabilities capabilities)
    {
        using var c = _db.Create();
        // HAS_COLLEGAMENTI is 'Y' when any of three kinds of link exists: non-model references,
        // active custom-data module values pointing at this intervention, or Qapp data rows under
        // Kord. Program columns carry a PRG_ prefix so they do not clash with the intervention's
        // own columns from M.*.
        Dictionary<string, object?>? r = Row(c.Query(@"SELECT M.*,CA.ID_TIPO_CESPITE,CA.COD_CESPITE,CA.DESCR_CESPITE,CA.NRO_IDENTIFICAZIONE,
            CT.DESCR_TIPO_CESPITE,U.DESCR_UBICAZIONE,GP.RAGIONE_SOCIALE AS PROPRIETARIO,
            T.DESCR_TIPO_OPERAZIONE,T.SHOW_RIFERIMENTI,T.SHOW_CUSTOMDATA,
            VE.DESCR_DIPENDENTE AS ESECUTORE,NU.DESCR_UTENTE AS RESPONSABILE,
            GF.RAGIONE_SOCIALE AS FORNITORE,VR.DESCR_DIPENDENTE AS RICHIEDENTE_DESCR,
            TA.DESCR_TIPO_ATTUAZIONE,TE.DESCR_TIPO_ESITO,VC.DESCR_DIPENDENTE AS UTENTE_CHIUSURA,
            VB.DESCR_DIPENDENTE AS RESPONSABILE_BENE,NR.DESCR_UTENTE AS REFERENTE_BENE,
            NI.DESCR_UTENTE AS IMMESSO_DA,ISNULL(P.COSTO_FISSO,0) AS COSTO_PREVISTO,
            P.IS_ADVANCE AS PRG_IS_ADVANCE,dbo.sf_GetMaxDATA_EXEC(P.ID_PROG_OPERAZIONE) AS PRG_LAST_DATA_EXEC,
            P.DATA_SCADENZA AS PRG_DATA_SCADENZA,P.ID_TIPO_FREQUENZA AS PRG_ID_TIPO_FREQUENZA,
            P.FREQUENZA AS PRG_FREQUENZA,T.DEF_ALGORITHM_INDEX AS PRG_DEF_ALGORITHM_INDEX,
            P.RIPETIZIONE AS PRG_RIPETIZIONE,P.RIPETIZIONE_CONTINUA AS PRG_RIPETIZIONE_CONTINUA,
            P.RIPETI_FINO_A AS PRG_RIPETI_FINO_A,P.SOSPESO AS PRG_SOSPESO,P.MODE AS PRG_MODE,
            P.CALCULATION_METHOD AS PRG_CALCULATION_METHOD,P.VALORE AS PRG_VALORE,
            P.LAST_VALUE AS PRG_LAST_VALUE,P.ID_TIPO_ADV_FREQUENZA AS PRG_ID_TIPO_ADV_FREQUENZA,
            P.ADV_FREQUENZA AS PRG_ADV_FREQUENZA,P.LAST_DATE AS PRG_LAST_DATE,
            PU.COD_UM AS PRG_COD_UM,P.DESCR_TITOLO_OPERAZIONE AS PRG_DESCR_TITOLO_OPERAZIONE,
            CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
                              WHERE ER.ID_CONTATTO=M.ID_TESTATA_OP AND ER.IS_MODELLO='N' AND ERT.KORD_APP=22)
                    OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV
                               JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD=CMV.ID_CDATA_FLD
                               JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC=CF.ID_CDATA_SEC
                               WHERE CMV.VALUE=M.ID_TESTATA_OP AND CF.CDATA_TYPE=12
                                 AND CMV.ISMODELLO='N' AND CF.ATTIVO='Y' AND CS.ATTIVO='Y')
                    -- or active Qapp data rows of this intervention, under Interventi's OWN KORD 23 (RC-D4 of the
                    -- 2026-09-16 RC spec) — not the KORD 22 frGestManut.pas:559,1664 looks them up with.
                    OR " + QappDataLinks.Exists("M.ID_TESTATA_OP", Kord) + $@"
                 THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
          FROM MAN_TESTATA_OPERAZIONI M JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE=M.ID_CESPITE
          JOIN CES_TIPI_CESPITE CT ON CT.ID_TIPI_INFRSTR=CA.ID_TIPO_CESPITE
          JOIN MAN_TIPI_OPERAZIONI T ON T.ID_TIPO_OPERAZIONE=M.ID_TIPO_OPERAZIONE
          LEFT JOIN CES_TAB_UBICAZIONI U ON U.ID_UBICAZIONE=CA.ID_UBICAZIONE
          LEFT JOIN GCF_ANAGRAFICA GP ON GP.ID_CONTO=CA.ID_CONTO_PROPRIETA
          LEFT JOIN V_UTENTI_DIPENDENTI VE ON VE.ID_DIPENDENTE=M.ID_RESPONSABILE
          LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE=M.ID_UTENTE_RESPONSABILE
          LEFT JOIN GCF_ANAGRAFICA GF ON GF.ID_CONTO=M.ID_CONTO_FORNITORE
          LEFT JOIN V_UTENTI_DIPENDENTI VR ON VR.ID_DIPENDENTE=M.ID_DIP_RICHIEDENTE
          LEFT JOIN MAN_TIPI_ATTUAZIONE_OP TA ON TA.ID_TIPO_ATTUAZIONE=M.ID_TIPO_ATTUAZIONE
          LEFT JOIN MAN_TIPI_ESITO_OP TE ON TE.ID_TIPO_ESITO=M.ID_TIPO_ESITO
          LEFT JOIN V_UTENTI_DIPENDENTI VC ON VC.ID_UTENTE=M.ID_UTENTE_CHIUSURA
          LEFT JOIN V_UTENTI_DIPENDENTI VB ON VB.ID_DIPENDENTE=CA.ID_RESPONSABILE
          LEFT JOIN NGT_UTENTI NR ON NR.ID_UTENTE=CA.ID_REFERENTE
          LEFT JOIN NGT_UTENTI NI ON NI.ID_UTENTE=M.ID_UTENTE_INS
          LEFT JOIN MAN_PRG_OPERAZIONI P ON P.ID_PROG_OPERAZIONE=M.ID_PROG_OPERAZIONE
          LEFT JOIN MAN_UM PU ON PU.ID_UM=P.ID_UM
          WHERE M.ID_TESTATA_OP=@id", new { id }).Select(x => Row(x)!).FirstOrDefault());
        if (r is null) return null;
        // Sum of quantity times price over the cost rows with nulls counted as 0; no cost rows
        // gives 0.
        decimal costRows = c.ExecuteScalar<decimal?>("SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id",new{id}) ?? 0;
        // The program title is passed so the effective title merges it with the intervention's own
        // title.
        var form = EditableFormOf(r, Str(r, "PRG_DESCR_TITOLO_OPERAZIONE"));
        form.CespiteId = Int(r, "ID_CESPITE"); form.ProgrammaId = NInt(r, "ID_PROG_OPERAZIONE");
        // Token over the row's InterventoSnapshot.Columns values, carried inside the form.
        form.SnapshotHash = RowVersionToken.Of(r, InterventoSnapshot.Columns);
        var d = new InterventoDetail { Id = id, IdTipoCespite = Int(r, "ID_TIPO_CESPITE"), Stato = Str(r, "STATO"), Form = form,
            Cespite = (Str(r, "COD_CESPITE") + " " + Str(r, "DESCR_CESPITE")).Trim(), TipoCespite = Str(r, "DESCR_TIPO_CESPITE"),
            Ubicazione = Str(r, "DESCR_UBICAZIONE"), Proprietario = Str(r, "PROPRIETARIO"), NumeroIdentificazione = Str(r, "NRO_IDENTIFICAZIONE"),
            ResponsabileBene = Str(r, "RESPONSABILE_BENE"), ReferenteBene = Str(r, "REFERENTE_BENE"), ImmessoDa = Str(r, "IMMESSO_DA"), TipoOperazione = Str(r, "DESCR_TIPO_OPERAZIONE") };
        // The requester name falls back to the raw RICHIEDENTE column when no employee matches
        // ID_DIP_RICHIEDENTE.
        d.Richiedente = Str(r, "RICHIEDENTE_DESCR") ?? Str(r, "RICHIEDENTE"); d.Esecutore = Str(r, "ESECUTORE"); d.Responsabile = Str(r, "RESPONSABILE");
        d.Fornitore = Str(r, "FORNITORE"); d.Esito = Str(r, "DESCR_TIPO_ESITO"); d.Attuazione = Str(r, "DESCR_TIPO_ATTUAZIONE");
        d.DataChiusura = Iso(Value(r, "DATA_CHIUSURA")); d.UtenteChiusura = Str(r, "UTENTE_CHIUSURA"); d.NoteChiusura = Str(r, "NOTE_DI_CHIUSURA");
        // Total is fixed cost plus row costs, e.g. COSTO_FISSO 100 with rows 2×15 and 1×20 gives
        // 150; it is recomputed here rather than read from COSTO_TOTALE.
        d.CostoRighe = costRows; d.CostoTotale = Dec(r, "COSTO_FISSO") + costRows; d.CostoPrevisto = Dec(r, "COSTO_PREVISTO");
        // Delay in days from planned end to execution, or to today while not executed, never below
        // 0.
        d.GiorniRitardo = DelayDays(Value(r, "DATA_FINE_PREVISTA"), Value(r, "DATA_EXEC"));
        // The STATO_CKL value read here is replaced further down by the status computed from the
        // loaded checklist rows.
        d.ChecklistStatus = Int(r, "STATO_CKL"); d.InterventoStatus = Str(r, "INTERVENTO_STATUS"); d.LastValue = Str(r, "LAST_VALUE");
        d.ShowRiferimenti = Cols.IsY(r, "SHOW_RIFERIMENTI"); d.ShowCustomData = Cols.IsY(r, "SHOW_CUSTOMDATA");
        d.HasCollegamenti = Cols.IsY(r, "HAS_COLLEGAMENTI");
        // Program info only for interventions linked to a program, read from the PRG_ columns.
        d.Program = form.ProgrammaId is null ? null : ProgramInfo(r, "PRG_");
        d.Capabilities = capabilities;
        d.Costi = Costs(c, id);
        d.Checklist = Checklist(c, id);
        d.ChecklistResults = ChecklistResults(c, Int(r, "ID_TIPO_CESPITE"));
        d.MaterialChecklist = Materials(c, id);
        d.ChecklistStatus = ChecklistStatus(d.Checklist);
        d.MaterialChecklistStatus = MaterialChecklistStatus(d.MaterialChecklist);
        // The accept-all flag comes from the program of the first material row found; without
        // material rows the scalar is null and the flag is false.
        d.MaterialChecklistAcceptAll = c.ExecuteScalar<string>(@"SELECT TOP 1 P.ACCEPT_ALL_MAT_CHKLIST
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            JOIN MAN_PRG_OPERAZIONI P ON P.ID_PROG_OPERAZIONE=M.ID_PROG_OPERAZIONE WHERE I.ID_TESTATA_OP=@id", new { id }) == "Y";
        // Extraordinary option lists when the intervention has no program.
        FillLookups(c, d, Int(r, "ID_TIPO_CESPITE"), form.TipoOperazioneId, form.ProgrammaId is null);
        return d;
    }

    public virtual int Create(InterventoForm form, int userId)
    {
        // CreateCore runs inside one transaction that is committed only after it returns.
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        int id = CreateCore(c, tx, form, userId);
        tx.Commit(); return id;
    }

    /// <summary>
    /// Creates an intervention for a program and closes it in the same transaction, so either both
    /// happen or neither does.
    /// </summary>
    public virtual int CreateAndClose(InterventoForm form, InterventoCloseInput input, int userId)
    {
        // Only positive program ids pass; null or 0 is rejected before any connection is opened.
        if (form.ProgrammaId is not > 0) throw ApiException.Validation("programmaId", "Indicare il programma da chiudere");
        int plan = form.ProgrammaId.Value;
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // Lock the program row while validating ownership so the advance cannot run twice.
        int programOwned = c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_PRG_OPERAZIONI WITH (UPDLOCK,HOLDLOCK)
            WHERE ID_PROG_OPERAZIONE=@programId AND ID_CESPITE=@CespiteId AND ID_TIPO_OPERAZIONE=@TipoOperazioneId",
            new { programId = plan, form.CespiteId, form.TipoOperazioneId }, tx);
        if (programOwned == 0) throw ApiException.Validation("programmaId", "Programma non valido");
        // A program may have at most one intervention not in state C; an existing open one blocks
        // the direct close, and the program lock taken above keeps a parallel request from passing
        // the same test.
        int open = c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_TESTATA_OPERAZIONI
            WHERE ID_PROG_OPERAZIONE=@programId AND STATO<>'C'", new { programId = plan }, tx);
        if (open > 0) throw ApiException.Validation("programmaId", "Esiste già un intervento aperto per questo programma. Aggiornare la griglia e aprire l'intervento esistente.");
        int id = CreateCore(c, tx, form, userId);
        // justCreated makes CloseCore replace the checklist and match materials by template id,
        // instead of reconciling against rows a client had loaded.
        CloseCore(c, tx, id, input, userId, justCreated: true);
        tx.Commit();
        return id;
    }

    /// <summary>Form modificabile letto dalla riga dell'intervento, con il titolo effettivo.</summary>
    internal static InterventoForm EditableFormOf(IDictionary<string, object?> r, string? programTitle)
    {
        // The stored HTML is unwrapped from its envelope; when the unwrapped body is empty, the
        // plain-text description is encoded and used instead.
        string body = Syrilio.Common.NoteHtml.UnwrapBody(Str(r, "DESCR_OPERAZIONE_HTML"));
        // Request and execution times come from the time part of DATA and DATA_EXEC, while
        // ORA_INIZIO and ORA_FINE are day fractions. EsecutoreId reads ID_RESPONSABILE and
        // ResponsabileId reads ID_UTENTE_RESPONSABILE, the same mapping used by Detail's joins.
        return new()
        {
            TipoOperazioneId = Int(r, "ID_TIPO_OPERAZIONE"), Data = Iso(Value(r, "DATA")), OraRichiesta = DateTimeTime(Value(r, "DATA")), DataPrevista = Iso(Value(r, "DATA_PREVISTA")),
            DataFinePrevista = Iso(Value(r, "DATA_FINE_PREVISTA")), DataInizioEffettivo = Iso(Value(r, "DATA_INIZIO_EFFETTIVO")), DataEsecuzione = Iso(Value(r, "DATA_EXEC")),
            OraEsecuzione = DateTimeTime(Value(r, "DATA_EXEC")), EsecutoreId = NInt(r, "ID_RESPONSABILE"), ResponsabileId = NInt(r, "ID_UTENTE_RESPONSABILE"),
            FornitoreId = NInt(r, "ID_CONTO_FORNITORE"), RichiedenteId = NInt(r, "ID_DIP_RICHIEDENTE"), AttuazioneId = NInt(r, "ID_TIPO_ATTUAZIONE"),
            Titolo = InterventoDraftRules.EffectiveTitle(programTitle, Str(r, "DESCR_TITOLO_OPERAZIONE")),
            DescrizioneHtml = body.Length > 0 ? body : WebUtility.HtmlEncode(Str(r, "DESCR_OPERAZIONE_TXT") ?? ""),
            CostoFisso = Dec(r, "COSTO_FISSO"), OrePreviste = NDec(r, "ORE_LAVORO_PREVISTE"), OreEffettive = NDec(r, "ORE_LAVORO_EFFETTIVE"),
            OraInizio = Time(Value(r, "ORA_INIZIO")), OraFine = Time(Value(r, "ORA_FINE"))
        };
    }

    /// <summary>
    /// Runs the save checks against the stored row and rolls back at the end, so nothing is
    /// written. The intervention must belong to the form's asset, otherwise not found.
    /// </summary>
    public virtual void ValidateSave(int id, InterventoForm form)
    {
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        string? state = c.QuerySingleOrDefault<string>("SELECT STATO FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id AND ID_CESPITE=@CespiteId", new { id, form.CespiteId }, tx);
        if (state is null) throw ApiException.NotFound("Intervento non trovato");
        Validate(c, tx, form, state, id);
        RequireType(c, tx, form);
        tx.Rollback();
    }

    public virtual void Close(int id, InterventoCloseInput input, int userId)
    {
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        // Any exception skips the commit and disposing the transaction rolls it back, so the
        // intervention stays open.
        CloseCore(c, tx, id, input, userId);
        tx.Commit();
    }

    /// <summary>
    /// Closes an intervention inside the caller's transaction: validates the input, updates
    /// checklist and materials, writes the closing fields, then advances the program or sends the
    /// closing notifications.
    /// </summary>
    private static void CloseCore(IDbConnection conn, IDbTransaction? tx, int id, InterventoCloseInput input, int userId, bool justCreated = false)
    {
        // Input checks run before any database read and throw on the first failure.
        if (input.EsitoId <= 0) throw ApiException.Validation("esitoId", "Indicare l'esito");
        if (input.Costo < 0) throw ApiException.Validation("costo", "Il costo dell'operazione deve essere maggiore o uguale a zero");
        if (input.OreEffettive is < 0) throw ApiException.Validation("oreEffettive", "Le ore effettive devono essere maggiori o uguali a zero");
        var date = DbDate(input.DataEsecuzione) ?? throw ApiException.Validation("dataEsecuzione", "Indicare la data di esecuzione dell'intervento");
        // Compared by date only, so any time today passes and tomorrow fails.
        if (date.Date > DateTime.Today)
            throw ApiException.Validation("dataEsecuzione", "La data di esecuzione deve essere minore o uguale alla data odierna");
        // Missing or malformed times count as 0, i.e. midnight. Example: start 09:00 with no end
        // gives 0.375 > 0 and is rejected; 10:00 to 09:30 fails the same way.
        double start = TimeValue(input.OraInizio) ?? 0, end = TimeValue(input.OraFine) ?? 0;
        if (start > end)
            throw ApiException.Validation("oraFine", "L'ora di fine deve essere maggiore dell'ora di inizio");
        // The execution timestamp is the date plus the time as a fraction of a day: 14:30 adds
        // about 0.604 days, and no time leaves midnight.
        var executedAt = date.Date.AddDays(TimeValue(input.OraEsecuzione) ?? 0);
        // When no row exists the tuple keeps its defaults, so CespiteId 0 signals not found.
        var row = conn.QuerySingleOrDefault<(int CespiteId, string Stato, int? ProgramId)>(
            "SELECT ID_CESPITE CespiteId,STATO Stato,ID_PROG_OPERAZIONE ProgramId FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        if (row.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        if (row.Stato == "C") throw ApiException.Validation("intervento", "L'intervento risulta già chiuso");
        if (row.Stato == "T")
            throw ApiException.Validation("intervento", "Un intervento Tag Application non può essere chiuso da questa funzione");
        // A null checklist counts as empty; with requireComplete an empty list passes the result
        // check, since no row lacks a result.
        var checklist = input.Checklist ?? [];
        // Otherwise the stored checklist must match exactly the ids and versions the client knew
        // (strict), or CHECKLIST_CHANGED is thrown; requireComplete demands a result on every row.
        int closeChecklistStatus = justCreated
            // This intervention was created by the close request and has never rendered a checklist.
            ? ReplaceChecklist(conn, tx, id, row.CespiteId, checklist, requireComplete: true)
            : ReconcileChecklist(conn, tx, id, row.CespiteId, checklist, input.ChecklistKnown ?? [],
                requireComplete: true, strict: true);
        // Material rows are matched by template id on the create-and-close path and by instance id
        // otherwise; mandatory items must be marked seen.
        SaveMaterialChecklistCore(conn, tx, id, input.MaterialChecklist ?? [], justCreated);
        // COSTO_TOTALE is the new fixed cost plus the cost rows, e.g. 50 + 120 = 170. The STATO
        // NOT IN ('C','T') guard repeats the earlier check inside the UPDATE, so zero rows means
        // the state changed or the row disappeared in between.
        int rows = conn.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET STATO='C',ID_TIPO_ESITO=@EsitoId,
          COSTO_FISSO=@Costo,COSTO_TOTALE=@Costo+ISNULL((SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id),0),
          DATA_CHIUSURA=GETDATE(),DATA_EXEC=@executedAt,ID_UTENTE_CHIUSURA=@userId,NOTE_DI_CHIUSURA=@Note,
          STATO_CKL=@checklistState,ORE_LAVORO_EFFETTIVE=@OreEffettive,ORA_INIZIO=@start,ORA_FINE=@end,INTERVENTO_STATUS='N'
          WHERE ID_TESTATA_OP=@id AND STATO NOT IN ('C','T')",
            new { id, input.EsitoId, input.Costo, executedAt, userId, input.Note, checklistState = closeChecklistStatus,
                input.OreEffettive, start, end }, tx);
        if (rows == 0) throw ApiException.NotFound("Intervento non trovato o non modificabile");
        // Program-linked interventions update their plan; all others send the intervention-level
        // closing notifications instead.
        if (row.ProgramId is int programId && programId > 0)
        {
            // The plan row is locked with UPDLOCK and HOLDLOCK, so rescheduling cannot interleave
            // with another close of the same plan.
            var program = conn.QuerySingle(@"SELECT P.IS_ADVANCE,P.RIPETIZIONE,
                    P.ID_TIPO_FREQUENZA,P.FREQUENZA,T.DEF_ALGORITHM_INDEX,P.DATA_SCADENZA,
                    P.NOTIFY_ONCLOSE,P.NOTIFY_ONEXECUTION,P.NOTIFY_INADVANCE,P.NOTIFY_DELAYS,P.NOTIFY_DELAYS_CONTINUE
                FROM MAN_PRG_OPERAZIONI P WITH (UPDLOCK,HOLDLOCK)
                JOIN MAN_TIPI_OPERAZIONI T ON T.ID_TIPO_OPERAZIONE=P.ID_TIPO_OPERAZIONE
                WHERE P.ID_PROG_OPERAZIONE=@programId", new { programId }, tx);
            var p = Row(program)!;
            // Only non-advance plans get a new due date; advance plans only receive the
            // last-execution and audit fields.
            if (!Cols.IsY(p, "IS_ADVANCE"))
            {
                // Null when no next execution exists: DATA_SCADENZA is then left null.
                var next = ProgramNextExecution(p, date);
                // DATA_ULTIMA is set to the moment of closing, not to the execution date.
                conn.Execute(@"UPDATE MAN_PRG_OPERAZIONI SET DATA_SCADENZA=@nextExecution,
                        DATA_ULTIMA=GETDATE(),ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE()
                    WHERE ID_PROG_OPERAZIONE=@programId", new { programId, nextExecution = next, userId }, tx);
            }
            else
            {
                conn.Execute(@"UPDATE MAN_PRG_OPERAZIONI SET DATA_ULTIMA=GETDATE(),
                        ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE()
                    WHERE ID_PROG_OPERAZIONE=@programId", new { programId, userId }, tx);
            }
            // Runs after the plan update in the same transaction, so a failure here rolls back the
            // whole close.
            ProgramNotifications.OnInterventoClosed(conn, tx, row.CespiteId, programId, id,
                // Only a repeating plan keeps its notification types.
                Cols.IsY(p, "RIPETIZIONE") ? ProgramNotifications.EnabledTypes(p) : new List<string>());
        }
        else
        {
            // Interventions without a program use the generic closing notifications for the
            // intervention and closing user.
            InterventoCloseNotifications.Send(conn, tx, id, userId);
        }
    }

    /// <summary>
    /// Sets a closed intervention back to state A and clears result, closer, execution, actual
    /// start, close date and closing notes; fixed cost, hours, times, checklist status and the
    /// program's due date are left as they are.
    /// </summary>
    public virtual void Reopen(int id)
    {
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        // Existence is checked first so a missing id reports not found, while an existing
        // intervention that is not closed reports a validation error.
        int ownerBene = c.ExecuteScalar<int>("SELECT COUNT(*) FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        if (ownerBene == 0) throw ApiException.NotFound("Intervento non trovato");
        int rows = c.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET
            STATO='A',ID_TIPO_ESITO=NULL,ID_UTENTE_CHIUSURA=NULL,DATA_EXEC=NULL,
            DATA_INIZIO_EFFETTIVO=NULL,DATA_CHIUSURA=NULL,NOTE_DI_CHIUSURA=NULL
            WHERE ID_TESTATA_OP=@id AND STATO='C'", new { id }, tx);
        if (rows == 0) throw ApiException.Validation("intervento", "L'intervento non risulta chiuso");
        tx.Commit();
    }

    /// <summary>Null se l'intervento è cancellabile, altrimenti il motivo per cui non lo è.</summary>
    public virtual string? DeleteBlockReason(int id)
    {
        // Reads without a transaction, so the answer can be out of date by the time Delete runs;
        // Delete applies the same rule again under its transaction.
        using var c = _db.Create();
        return InterventoDeleteRule.BlockReason(c.QuerySingleOrDefault<string>(
            "SELECT STATO FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }));
    }

    /// <summary>Stato letto nella transazione, prima della cancellazione a cascata.</summary>
    public virtual void Delete(int id)
    {
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        // State is read inside the transaction and checked with the same rule as DeleteBlockReason
        // before the cascade starts.
        var row = c.QuerySingleOrDefault<(int CespiteId, string? Stato)>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        if (row.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        string? reason = InterventoDeleteRule.BlockReason(row.Stato);
        if (reason is not null) throw ApiException.Validation("intervento", reason);
        DeleteCascade(c, tx, id, row.CespiteId);
        tx.Commit();
    }

    /// <summary>Cancellazione a cascata dell'intervento e dei dati collegati, nella transazione.</summary>
    public virtual void DeleteCascade(IDbConnection conn, IDbTransaction? tx, int id, int cespiteId)
    {
        // Spreadsheet file ids are collected before their rows are deleted, because afterwards
        // they could no longer be found.
        var docIds = conn.Query<int>("SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id AND ID_DOC_FILE>0", new { kord = Kord, id }, tx).ToList();
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id", new { kord = Kord, id }, tx);
        if (docIds.Count > 0)
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @ids", new { ids = docIds }, tx);
        // File rows linked through DOC_ALTRI_FILE are removed before the link rows, because the
        // subquery reads those links.
        conn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN (
                         SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE
                         WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@id AND ID_DOC_FILE>0)", new { kord = Kord, id }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@id", new { kord = Kord, id }, tx);
        conn.Execute("DELETE FROM MAN_DOCUMENTI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        conn.Execute("DELETE FROM DOC_EXTERNAL WHERE KORD_APP=@kord AND ID_ITEM=@id", new { kord = Kord, id }, tx);
        // Only non-model references whose type belongs to this module are removed, each through
        // the reference writer with RefValueTables.All so its value rows go too.
        var refs = conn.Query<int>(@"SELECT ER.ID_EVA_REFERENCES FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
              WHERE ER.ID_EVENTO=@id AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N'
                AND ERT.MODULE_KORD_ID=@kord", new { kord = Kord, id }, tx).ToList();
        foreach (int reference in refs) _refs.DeleteReference(reference, RefValueTables.All, conn, tx);
        // Custom-data values of this record, models excluded, limited to fields whose section has
        // KORD_APP 23, the same value as Kord.
        foreach (string table in CdataValueTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_MODULE_REC_ID=@id AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y' AND ID_CDATA_FLD IN (
            SELECT f.ID_CDATA_FLD FROM CDATA_FIELDS f
              JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC=f.ID_CDATA_SEC WHERE s.KORD_APP=23)", new { id }, tx);
        // History values go first, then the history lists that owned them.
        foreach (string table in CdataHistTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_CDATA_HIST_LIST IN (
                SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_LIST
                WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y')", new { kord = Kord, id }, tx);
        conn.Execute(@"DELETE FROM CDATA_HIST_LIST WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id
                         AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y'", new { kord = Kord, id }, tx);
        // Cost rows are removed directly; the header that totals them is deleted last.
        conn.Execute("DELETE FROM MAN_COSTI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        // History list ids tied to the checklist questions are gathered before their values are
        // deleted, because those lists can only be found through the values.
        var historyIds = conn.Query<int>(@"SELECT DISTINCT ID_CDATA_HIST_LIST FROM (
            SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_BOOLEAN_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_COMBO_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_DATE_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_FLOAT_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_INTEGER_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_MEMO_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_MODULE_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_TEXT_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
        ) H", new { id }, tx).ToList();
        foreach (string table in CdataHistTables) conn.Execute($"DELETE FROM {table} WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)", new { id }, tx);
        // The lists are deleted after their values, and only when any were found.
        if (historyIds.Count > 0) conn.Execute("DELETE FROM CDATA_HIST_LIST WHERE ID_CDATA_HIST_LIST IN @ids", new { ids = historyIds }, tx);
        // Questions are deleted only after every history row that referenced them.
        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id", new { id }, tx);
        conn.Execute("DELETE FROM MAN_INT_MATERIALI_CHKLIST WHERE ID_TESTATA_OP=@id", new { id }, tx);
        // The header goes last; zero rows means the intervention was missing, and the exception
        // stops the caller's commit.
        if (conn.Execute("DELETE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx) == 0) throw ApiException.NotFound("Intervento non trovato");
    }

    /// <summary>
    /// Input is checked before any connection opens; cost type, intervention state and the closed
    /// rule then run inside the transaction under lock.
    /// </summary>
    public virtual int AddCost(int interventionId, InterventoCostoInput input, int userId, bool canEditClosed)
    {
        ValidateCost(input);
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        ValidateCostType(c, tx, input);
        string state = LockedStato(c, tx, interventionId)
            ?? throw ApiException.NotFound("Intervento non trovato");
        // Closed interventions accept new costs only when canEditClosed is true.
        InterventoClosedEdit.ThrowIfClosed(state, canEditClosed);
        // The id comes from the MANN_ID_MAN_COSTO sequence inside the same transaction.
        int id = Sequences.NextId(c, tx, "MANN_ID_MAN_COSTO");
        // Without an explicit employee the current user's employee is stored, or null when there
        // is none.
        int? dipendenteId = input.DipendenteId ?? c.QuerySingleOrDefault<int?>(
            "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@userId", new { userId }, tx);
        c.Execute(@"INSERT INTO MAN_COSTI (ID_MAN_COSTO,ID_TESTATA_OP,ID_ARTICOLO,ID_MAN_TIPO_COSTO,DATA,DESCR_COSTO,COD_UM,PREZZO,QTA,ID_DIPENDENTE,ID_UTENTE_INS,DATA_INS,ID_UTENTE_ULT_MOD,DATA_ULTIMA_MOD)
            VALUES (@id,@interventionId,@ArticoloId,@TipoCostoId,@date,@Descrizione,@CodUm,@Prezzo,@Quantita,@employee,@userId,GETDATE(),@userId,GETDATE())",
            new { id, interventionId, input.ArticoloId, input.TipoCostoId, date = DbDate(input.Data) ?? DateTime.Today, input.Descrizione, input.CodUm,
                input.Prezzo, input.Quantita, employee = dipendenteId, userId }, tx);
        // COSTO_TOTALE is recomputed after the insert so the header matches its rows.
        UpdateCostTotal(c, tx, interventionId); tx.Commit(); return id;
    }

    /// <summary>Aggiorna una riga di costo con confronto a colonne:
    /// confronta le colonne di <see cref="CostVersionColumns"/> del costo.</summary>
    public virtual string? UpdateCost(int interventionId, int costId, InterventoCostoInput input, int userId, string? expectedVersion, bool canEditClosed)
    {
        // The closed check and the locked load come first, so ownership and version are tested
        // against the row as it stands under lock; input validation follows.
        using var c = OpenCostConnection(); using var tx = c.BeginTransaction();
        EnsureNotClosed(c, tx, interventionId, canEditClosed);
        var (costNoun, costDeleted) = CostWording(costId);
        var owned = RequireOwnedCost(c, tx, interventionId, costId, expectedVersion, costDeleted);
        ValidateCost(input);
        CheckCostType(c, tx, input);
        // Version check against the locked row over CostVersionColumns, with the cost-specific
        // wording for its messages.
        Syrilio.Common.RowVersion.Ensure(expectedVersion, owned, CostVersionColumns, costNoun, costDeleted);
        // Zero rows written means the cost no longer belongs to this intervention.
        if (WriteCost(c, tx, interventionId, costId, input, userId) == 0)
            throw ApiException.NotFound("Costo non trovato");
        RecomputeCostTotal(c, tx, interventionId);
        // A new version is computed from the reloaded row only when the caller sent one; callers
        // without a version get null.
        string? versione = expectedVersion is null ? null : Syrilio.Common.RowVersion.Of(LoadCostForWrite(c, tx, costId), CostVersionColumns);
        tx.Commit(); return versione;
    }

    /// <summary>Elimina una riga di costo con confronto a colonne.</summary>
    public virtual void DeleteCost(int interventionId, int costId, string? expectedVersion, bool canEditClosed)
    {
        // Same locking, ownership and version steps as UpdateCost without input validation; the
        // total is recomputed after removal.
        using var c = OpenCostConnection(); using var tx = c.BeginTransaction();
        EnsureNotClosed(c, tx, interventionId, canEditClosed);
        var (costNoun, costDeleted) = CostWording(costId);
        var owned = RequireOwnedCost(c, tx, interventionId, costId, expectedVersion, costDeleted);
        Syrilio.Common.RowVersion.Ensure(expectedVersion, owned, CostVersionColumns, costNoun, costDeleted);
        if (RemoveCost(c, tx, interventionId, costId) == 0)
            throw ApiException.NotFound("Costo non trovato");
        RecomputeCostTotal(c, tx, interventionId);
        tx.Commit();
    }

    /// <summary>
    /// Noun and deleted wording for this cost id, used in the version and ownership messages; the
    /// 'o' argument is passed through to Wording.
    /// </summary>
    private static (string Noun, string Deleted) CostWording(int costId)
        => Syrilio.Common.RowVersion.Wording($"Il costo N.ro {costId}", 'o');

    /// <summary>Carica il costo e verifica che appartenga all'intervento.</summary>
    private IDictionary<string, object?> RequireOwnedCost(IDbConnection conn, IDbTransaction tx, int interventionId,
        int costId, string? expectedVersion, string deleted) =>
        Syrilio.Common.RowVersion.EnsureOwned(expectedVersion, LoadCostForWrite(conn, tx, costId),
            r => Syrilio.Common.Cols.IntOr(r, "ID_TESTATA_OP", 0) == interventionId, "Costo non trovato", deleted);

    /// <summary>
    /// Connection opening, loading, type check and writes are protected virtual, so a subclass can
    /// replace the database steps while UpdateCost and DeleteCost keep their order of checks.
    /// </summary>
    protected virtual IDbConnection OpenCostConnection()
    { var c = _db.Create(); c.Open(); return c; }
    /// <summary>
    /// Null when the cost row does not exist; the row stays locked until the transaction ends.
    /// </summary>
    protected virtual IDictionary<string, object?>? LoadCostForWrite(IDbConnection conn, IDbTransaction tx, int costId)
        => Row(conn.QueryFirstOrDefault(CostLoadForWriteSql, new { costId }, tx));
    protected virtual void CheckCostType(IDbConnection conn, IDbTransaction tx, InterventoCostoInput input)
        => ValidateCostType(conn, tx, input);
    /// <summary>
    /// The WHERE includes the intervention id, so a cost of another intervention is never touched;
    /// unlike AddCost, a null employee is written as null.
    /// </summary>
    protected virtual int WriteCost(IDbConnection conn, IDbTransaction tx, int interventionId, int costId,
        InterventoCostoInput input, int userId)
        => conn.Execute(@"UPDATE MAN_COSTI SET ID_ARTICOLO=@ArticoloId,ID_MAN_TIPO_COSTO=@TipoCostoId,DATA=@date,
          DESCR_COSTO=@Descrizione,COD_UM=@CodUm,PREZZO=@Prezzo,QTA=@Quantita,ID_DIPENDENTE=@DipendenteId,
          ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE() WHERE ID_TESTATA_OP=@interventionId AND ID_MAN_COSTO=@costId",
            new { interventionId, costId, input.ArticoloId, input.TipoCostoId, date = DbDate(input.Data) ?? DateTime.Today, input.Descrizione, input.CodUm,
                input.Prezzo, input.Quantita, input.DipendenteId, userId }, tx);
    /// <summary>
    /// Returns the number of rows deleted, 0 when the cost is gone or belongs elsewhere.
    /// </summary>
    protected virtual int RemoveCost(IDbConnection conn, IDbTransaction tx, int interventionId, int costId)
        => conn.Execute("DELETE FROM MAN_COSTI WHERE ID_TESTATA_OP=@interventionId AND ID_MAN_COSTO=@costId", new { interventionId, costId }, tx);
    protected virtual void RecomputeCostTotal(IDbConnection conn, IDbTransaction tx, int interventionId)
        => UpdateCostTotal(conn, tx, interventionId);

    /// <summary>
    /// Cost rows ordered by date then id, each with amount = quantity × price (e.g. 3 × 12.50 =
    /// 37.50) and a version token over CostVersionColumns for later edits.
    /// </summary>
    private static IReadOnlyList<InterventoCosto> Costs(IDbConnection conn, int id) =>
        conn.Query(@"SELECT MC.*,AA.COD_ARTICOLO,AA.DESCR_ARTICOLO,MTC.DESCR_TIPO_COSTO,V.DESCR_DIPENDENTE
        FROM MAN_COSTI MC LEFT JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO=MC.ID_ARTICOLO
        LEFT JOIN MAN_TIPI_COSTO MTC ON MTC.ID_MAN_TIPO_COSTO=MC.ID_MAN_TIPO_COSTO
        LEFT JOIN V_UTENTI_DIPENDENTI V ON V.ID_DIPENDENTE=MC.ID_DIPENDENTE WHERE MC.ID_TESTATA_OP=@id ORDER BY MC.DATA,MC.ID_MAN_COSTO", new { id }).Select(x => Row(x)!)
        .Select(r => new InterventoCosto(Int(r, "ID_MAN_COSTO"), NInt(r, "ID_ARTICOLO"), NInt(r, "ID_MAN_TIPO_COSTO"), Iso(Value(r, "DATA")), Str(r, "COD_ARTICOLO"), Str(r, "DESCR_ARTICOLO"), Str(r, "DESCR_TIPO_COSTO"), Str(r, "COD_UM"), Dec(r, "QTA"), Dec(r, "PREZZO"), Dec(r, "QTA") * Dec(r, "PREZZO"), NInt(r, "ID_DIPENDENTE"), Str(r, "DESCR_DIPENDENTE"), Str(r, "DESCR_COSTO")) { Version = Syrilio.Common.RowVersion.Of(r, CostVersionColumns) }).ToList();

    public virtual IReadOnlyList<InterventoChecklistRow> ChecklistRows(int id)
    { using var conn = _db.Create(); return Checklist(conn, id); }

    /// <summary>
    /// Rows ordered by position then id, each with a Version over ChecklistTokenColumns; the
    /// optional transaction lets ReconcileChecklist read inside its own.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistRow> Checklist(IDbConnection conn, int id, IDbTransaction? tx = null) =>
        conn.Query(@"SELECT D.ID_DOMANDA,D.NRO_RIGA,D.RIFERIMENTI,D.DESCR_DOMANDA,D.ID_MAN_RESULTS_TYPE,D.NOTE,
            D.ID_CDATA_FLD,D.MANDATORY,F.CDATA_NAME
            FROM EVA_DOMANDE_EVENTO D LEFT JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=D.ID_CDATA_FLD
            WHERE D.ID_TESTATA_OP=@id ORDER BY D.NRO_RIGA,D.ID_DOMANDA", new { id }, tx).Select(x => Row(x)!)
            .Select(d => new InterventoChecklistRow(Int(d, "ID_DOMANDA"), Int(d, "NRO_RIGA"), Str(d, "RIFERIMENTI"),
                Str(d, "DESCR_DOMANDA"), NInt(d, "ID_MAN_RESULTS_TYPE"), Str(d, "NOTE"), NInt(d, "ID_CDATA_FLD"),
                Str(d, "CDATA_NAME"), Str(d, "MANDATORY") == "Y", RowVersionToken.Of(d, ChecklistTokenColumns))).ToList();
    /// <summary>
    /// Template questions of the plan for the asset, with negated ids so every row has Id &lt;= 0
    /// and ReconcileChecklist inserts it as new; results, notes and versions start null.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistRow> DraftChecklist(IDbConnection conn, int cespiteId, int programId) =>
        [.. conn.Query<InterventoChecklistRow>(@"SELECT -ID_DOMANDA Id,NRO_RIGA NroRiga,RIFERIMENTI Riferimenti,
            DESCR_DOMANDA Descrizione,CAST(NULL AS int) ResultTypeId,CAST(NULL AS nvarchar(max)) Note,
            D.ID_CDATA_FLD CdataFieldId,F.CDATA_NAME CdataDescrizione,
            CASE WHEN D.MANDATORY='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Mandatory,
            CAST(NULL AS nvarchar(64)) Version
            FROM EVA_TEMPL_DOMANDE_EVENTO D LEFT JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=D.ID_CDATA_FLD
            WHERE D.ID_CESPITE=@cespiteId AND D.ID_PROG_OPERAZIONE=@programId ORDER BY D.NRO_RIGA,D.ID_DOMANDA",
            new { cespiteId, programId })];
    /// <summary>
    /// Results enabled for the asset type; the WHERE on C.ATTIVO drops results without an active
    /// link row for that type.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistResult> ChecklistResults(IDbConnection conn, int typeId) =>
        [.. conn.Query<InterventoChecklistResult>(@"SELECT R.ID_MAN_RESULTS_TYPE Id,R.DESCR_MAN_RESULTS_TYPE Descr,
            CASE WHEN R.OSSERVAZIONI='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Osservazioni
            FROM MAN_RESULTS_TYPE R LEFT JOIN MAN_RESULTS_TYPE_CESTYPE C
              ON C.ID_MAN_RESULTS_TYPE=R.ID_MAN_RESULTS_TYPE AND C.ID_TIPI_INFRSTR=@typeId
            WHERE C.ATTIVO='Y' ORDER BY R.SEQUENZA,R.DESCR_MAN_RESULTS_TYPE", new { typeId })];

    /// <summary>
    /// Shared select list for instance and template material rows; presaVisione is the SQL
    /// expression for the seen flag. Modulo names IDKORD 22, 4 and 12 and otherwise shows the
    /// number as text.
    /// </summary>
    private static string MaterialColumns(string presaVisione) => $@"
            CASE WHEN M.ATTIVO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Attivo,
            M.IDKORD KordApp,M.IDMODULE ModuleId,
            CASE WHEN M.OBBLIGATORIO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Obbligatorio,
            M.NOTE Note,{presaVisione} PresaVisione,
            CASE M.IDKORD WHEN 22 THEN 'Altre anagrafiche' WHEN 4 THEN 'Articoli' WHEN 12 THEN 'Documenti' ELSE CAST(M.IDKORD AS varchar(12)) END Modulo,
            {MaterialiChecklistRules.DescrizioneSql("M")} Descrizione";

    /// <summary>
    /// Id is the instance id when present, else the template id; SaveMaterialChecklistCore uses the
    /// same key outside the create-and-close path.
    /// </summary>
    private static IReadOnlyList<InterventoMaterialRow> Materials(IDbConnection conn, int id) =>
        [.. conn.Query<InterventoMaterialRow>($@"SELECT ISNULL(I.ID_INT_CHKLIST,I.ID_PRG_CHKLIST) Id,
            {MaterialColumns("CASE WHEN I.PRESA_VISIONE='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END")}
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            WHERE I.ID_TESTATA_OP=@id ORDER BY I.ID_PRG_CHKLIST", new { id })];

    /// <summary>
    /// Draft rows use the template id, include only active items and start as not seen.
    /// </summary>
    private static IReadOnlyList<InterventoMaterialRow> DraftMaterials(IDbConnection conn, int cespiteId, int programId) =>
        [.. conn.Query<InterventoMaterialRow>(
            $@"SELECT M.ID_PRG_CHKLIST Id,{MaterialColumns("CAST(0 AS bit)")}
            FROM MAN_PRG_MATERIALI_CHKLIST M WHERE M.ID_CESPITE=@cespiteId AND M.ID_PROG_OPERAZIONE=@programId AND M.ATTIVO='Y'
            ORDER BY M.ID_PRG_CHKLIST", new { cespiteId, programId })];

    /// <summary>Stato della checklist (STATO_CKL): 1 vuota, 2 completa, 3 senza esiti, 4/5 parziale fino a / oltre il 50%.</summary>
    private static int ChecklistStatus(IReadOnlyList<InterventoChecklistRow> rows)
    {
        // Example: 4 rows with 2 results is 50% and gives 4; 3 of 4 is 75% and gives 5. A row
        // counts as answered only with a positive result id.
        if (rows.Count == 0) return 1;
        int answered = rows.Count(x => x.ResultTypeId > 0);
        if (answered == 0) return 3; if (answered == rows.Count) return 2;
        return answered * 100d / rows.Count <= 50 ? 4 : 5;
    }
    /// <summary>
    /// Same scale as ChecklistStatus, counting rows marked seen instead of rows with a result.
    /// </summary>
    private static int MaterialChecklistStatus(IReadOnlyList<InterventoMaterialRow> rows)
    {
        if (rows.Count == 0) return 1; int seen = rows.Count(x => x.PresaVisione);
        if (seen == 0) return 3; if (seen == rows.Count) return 2;
        return seen * 100d / rows.Count <= 50 ? 4 : 5;
    }
    /// <summary>
    /// Saves checklist edits without requiring results and without the strict whole-list match; the
    /// known rows the client saw still drive delete and conflict decisions.
    /// </summary>
    public virtual void SaveChecklist(int interventionId, InterventoChecklistSaveInput input, bool canEditClosed)
    {
        using var c = _db.Create(); c.Open(); using var tx = c.BeginTransaction();
        // Lock the intervention so the update cannot race another session.
        var row = c.QuerySingleOrDefault<(int CespiteId, string Stato)>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@interventionId",
            new { interventionId }, tx);
        if (row.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        InterventoClosedEdit.ThrowIfClosed(row.Stato, canEditClosed);
        // State T keeps the checklist read-only even when closed interventions may be edited.
        if (row.Stato == "T") throw ApiException.Validation("checklist", "La checklist di un intervento Tag Application è in sola lettura");
        // Reconcile the supplied rows with the stored ones (delete/update/insert by id) instead of
        // deleting and reinserting them all.
        ReconcileChecklist(c, tx, interventionId, row.CespiteId,
            input.Rows, input.Known ?? [], requireComplete: false, strict: false);
        tx.Commit();
    }

    /// <summary>
    /// Collects every problem and throws them together; rows are numbered from 1 in messages, so
    /// the first row is 'Riga 1'.
    /// </summary>
    private static void ValidateChecklistRows(IDbConnection conn, IDbTransaction? tx, IReadOnlyList<InterventoChecklistRow> rows, bool requireComplete)
    {
        var errors = new List<(string Field, string Reason)>();
        // Under requireComplete, a row whose result is null or not positive fails.
        if (requireComplete && rows.Any(r => r.ResultTypeId is not > 0))
            errors.Add(("checklist", "La checklist ha delle righe senza esito"));
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (string.IsNullOrWhiteSpace(row.Descrizione))
                errors.Add(("checklist", $"Riga {index + 1}: la descrizione è obbligatoria"));
            // A note is required only for results flagged OSSERVAZIONI='Y'; the query runs once
            // per row that has a result and an empty note.
            if (row.ResultTypeId is int result && string.IsNullOrWhiteSpace(row.Note)
                && conn.ExecuteScalar<int>("SELECT COUNT(*) FROM MAN_RESULTS_TYPE WHERE ID_MAN_RESULTS_TYPE=@resultId AND OSSERVAZIONI='Y'", new { resultId = result }, tx) > 0)
                errors.Add(("checklist", $"Riga {index + 1}: l'esito selezionato richiede una nota / osservazione"));
        }
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Applies the submitted checklist to the stored rows by id: deletes rows the plan marks, fully
    /// updates the rows it marks, inserts rows with Id &lt;= 0 and otherwise only moves rows to
    /// their new position. Returns the status it stored in STATO_CKL.
    /// </summary>
    private static int ReconcileChecklist(IDbConnection conn, IDbTransaction tx, int interventionId, int cespiteId,
        IReadOnlyList<InterventoChecklistRow> rows, IReadOnlyList<KnownRow> known, bool requireComplete, bool strict)
    {
        ValidateChecklistRows(conn, tx, rows, requireComplete);
        // Takes the header's update lock before loading the rows, so two sessions reconcile the
        // same checklist one at a time.
        conn.Execute("SELECT 1 FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@interventionId", new { interventionId }, tx);
        // Current ids and versions, read inside the transaction after the lock.
        var loaded = Checklist(conn, interventionId, tx)
            .ToDictionary(r => r.Id, r => new VersionedRow(r.Id, r.Version));
        // Strict mode demands that the stored set equal the known set exactly; any difference
        // aborts with CHECKLIST_CHANGED before anything is written.
        if (strict && !SameAsLoaded(loaded, known))
            throw new ApiException(HttpStatusCode.Conflict, ChecklistChangedCode, ChecklistChangedMessage);
        // The plan decides deletions and full updates from the submitted ids, the known rows and
        // the current rows, with ChecklistConflict supplying its conflict messages.
        var plan = KnownRowsReconcile.Plan(rows.Select(r => r.Id), known, loaded, ChecklistConflict);
        foreach (int deleted in plan.Deletes)
            conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@id",
                new { interventionId, id = deleted }, tx);
        // Position n follows the order of the submitted rows, starting at 1.
        int n = 0;
        foreach (var row in rows)
        {
            n++;
            if (row.Id <= 0)
                InsertChecklistRow(conn, tx, interventionId, cespiteId, n, row);
            else if (plan.FullUpdates.Contains(row.Id))
            {
                int done = conn.Execute(@"UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA=@n,RIFERIMENTI=@Riferimenti,DESCR_DOMANDA=@Descrizione,
                        ID_MAN_RESULTS_TYPE=@ResultTypeId,NOTE=@Note,ID_CDATA_FLD=@CdataFieldId,MANDATORY=@mandatory
                        WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@Id",
                    new { row.Id, interventionId, n, row.Riferimenti, row.Descrizione, row.ResultTypeId, row.Note, row.CdataFieldId, mandatory = row.Mandatory ? "Y" : "N" }, tx);
                // No row updated means the row vanished after planning; it is reported as a
                // modification conflict.
                if (done == 0) throw ApiException.Conflict(ChecklistConflict.Modified);
            }
            else
                conn.Execute("UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA=@n WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@Id AND ISNULL(NRO_RIGA,-1)<>@n",
                    new { row.Id, interventionId, n }, tx);
        }
        // Positions are then renumbered over all the intervention's rows by NRO_RIGA and
        // ID_DOMANDA.
        Syrilio.Common.PositionRenumber.Run(conn, tx, "EVA_DOMANDE_EVENTO", "NRO_RIGA", "ID_DOMANDA", "ID_TESTATA_OP=@interventionId", new { interventionId });
        // The status is computed from the rows as now stored, not from the input.
        int status = ChecklistStatus(Checklist(conn, interventionId, tx));
        conn.Execute("UPDATE MAN_TESTATA_OPERAZIONI SET STATO_CKL=@status WHERE ID_TESTATA_OP=@interventionId",
            new { interventionId, status }, tx);
        return status;
    }

    /// <summary>
    /// True only when known and current hold the same ids with equal versions; duplicate known ids
    /// keep their first version. Example: current {5:a, 7:b} matches known [5:a, 7:b] but not [5:a]
    /// nor [5:a, 7:c].
    /// </summary>
    internal static bool SameAsLoaded(IReadOnlyDictionary<int, VersionedRow> current, IReadOnlyList<KnownRow> known)
    {
        var loaded = new Dictionary<int, string>();
        foreach (var knownRow in known)
            loaded.TryAdd(knownRow.Id, knownRow.Version);
        return loaded.Count == current.Count && current.All(kv => loaded.TryGetValue(kv.Key, out string? version) && version == kv.Value.Version);
    }

    /// <summary>
    /// Deletes every question of the intervention and inserts the input in order with positions 1
    /// to n; the status is computed from the input rows.
    /// </summary>
    private static int ReplaceChecklist(IDbConnection conn, IDbTransaction tx, int interventionId, int cespiteId, IReadOnlyList<InterventoChecklistRow> rows, bool requireComplete)
    {
        ValidateChecklistRows(conn, tx, rows, requireComplete);
        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@interventionId", new { interventionId }, tx);
        int n = 0;
        foreach (var row in rows)
            InsertChecklistRow(conn, tx, interventionId, cespiteId, ++n, row);
        int status = ChecklistStatus(rows);
        conn.Execute("UPDATE MAN_TESTATA_OPERAZIONI SET STATO_CKL=@status WHERE ID_TESTATA_OP=@interventionId", new { interventionId, status }, tx);
        return status;
    }

    /// <summary>
    /// Each row gets a new id from the EVAN_ID_DOMANDA_EVENTO sequence; the submitted Id is not
    /// stored.
    /// </summary>
    private static void InsertChecklistRow(IDbConnection conn, IDbTransaction tx, int interventionId, int cespiteId, int n, InterventoChecklistRow row) =>
        conn.Execute(@"INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA,ID_TESTATA_OP,ID_CESPITE,NRO_RIGA,RIFERIMENTI,DESCR_DOMANDA,ID_MAN_RESULTS_TYPE,NOTE,ID_CDATA_FLD,MANDATORY)
            VALUES (@id,@interventionId,@cespiteId,@n,@Riferimenti,@Descrizione,@ResultTypeId,@Note,@CdataFieldId,@mandatory)",
            new { id = Sequences.NextId(conn, tx, "EVAN_ID_DOMANDA_EVENTO"), interventionId, cespiteId, n, row.Riferimenti, row.Descrizione, row.ResultTypeId, row.Note, row.CdataFieldId, mandatory = row.Mandatory ? "Y" : "N" }, tx);
    /// <summary>
    /// Updates the seen flag of the intervention's material rows from the input. Every input id
    /// must be a stored key, and every mandatory item must be supplied and marked seen, otherwise
    /// nothing is written; repeated input ids make ToDictionary throw.
    /// </summary>
    private static void SaveMaterialChecklistCore(IDbConnection conn, IDbTransaction? tx, int interventionId, IReadOnlyList<InterventoMaterialCloseRow> rows, bool byTemplate = false)
    {
        // byTemplate keys rows by template id; otherwise by instance id with the template id as
        // fallback, matching the Id that Materials returns.
        var known = conn.Query<(int Id, int? RowId, bool Obbligatorio)>(@"SELECT
                " + (byTemplate ? "I.ID_PRG_CHKLIST" : "ISNULL(I.ID_INT_CHKLIST,I.ID_PRG_CHKLIST)") + @" Id, I.ID_INT_CHKLIST RowId,
                CASE WHEN M.OBBLIGATORIO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Obbligatorio
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            WHERE I.ID_TESTATA_OP=@interventionId", new { interventionId }, tx).ToDictionary(x => x.Id);
        if (rows.Any(row => !known.ContainsKey(row.Id)))
            throw ApiException.Validation("materialChecklist", "La checklist materiali contiene elementi non validi");
        var supplied = rows.ToDictionary(x => x.Id);
        if (known.Any(pair => pair.Value.Obbligatorio && (!supplied.TryGetValue(pair.Key, out var row) || !row.PresaVisione)))
            throw ApiException.Validation("materialChecklist", "È necessario prendere visione degli elementi obbligatori nella checklist materiali prima di chiudere l'intervento.");
        // An item with an instance id is matched by that id; one without is matched by template id
        // among the rows that still lack an instance id.
        foreach (var row in rows)
            conn.Execute(@"UPDATE MAN_INT_MATERIALI_CHKLIST SET PRESA_VISIONE=@seen WHERE ID_TESTATA_OP=@interventionId
                AND ((@rowId IS NOT NULL AND ID_INT_CHKLIST=@rowId) OR (@rowId IS NULL AND ID_INT_CHKLIST IS NULL AND ID_PRG_CHKLIST=@templateId))",
                new { interventionId, rowId = known[row.Id].RowId, templateId = row.Id, seen = row.PresaVisione ? "Y" : "N" }, tx);
    }

    /// <summary>
    /// Fills the form's option lists; each list is its own query on the same connection, without a
    /// transaction.
    /// </summary>
    private static void FillLookups(IDbConnection conn, InterventoDetail detail, int typeId, int selectedType, bool extraordinary)
    {
        List<InterventoOption> Q(string sql, object? p = null) => [.. conn.Query(sql, p).Select(x => Row(x)!).Select(r => new InterventoOption(Int(r, "ID"), Str(r, "DESCR")))];
        // Types of the asset type that match the programmed flag, plus the selected type even when
        // it does not, so a saved intervention still shows its own type.
        detail.TipiOperazione = Q(@"SELECT ID_TIPO_OPERAZIONE ID,DESCR_TIPO_OPERAZIONE DESCR FROM MAN_TIPI_OPERAZIONI WHERE ID_TIPO_CESPITE=@typeId AND ATTIVO='Y' AND (PROGRAMMATA=@programmed OR ID_TIPO_OPERAZIONE=@selectedType) ORDER BY SEQUENZA,DESCR_TIPO_OPERAZIONE", new { typeId, programmed = extraordinary ? "N" : "Y", selectedType });
        detail.Esecutori = Q("SELECT ID_DIPENDENTE ID,DESCR_DIPENDENTE DESCR FROM V_UTENTI_DIPENDENTI ORDER BY DESCR_DIPENDENTE");
        detail.Responsabili = Q("SELECT ID_UTENTE ID,DESCR_UTENTE DESCR FROM NGT_UTENTI WHERE ATTIVO='Y' ORDER BY DESCR_UTENTE");
        // Only the currently selected supplier is loaded, labelled 'code - name' or just the name
        // when the code is empty; other suppliers are searched through FindFornitori.
        detail.Fornitori = detail.Form.FornitoreId is int supplierId
            ? Q(@"SELECT ID_CONTO ID,
                         CASE WHEN ISNULL(COD_CONTO, '') <> '' THEN COD_CONTO + ' - ' + RAGIONE_SOCIALE
                              ELSE RAGIONE_SOCIALE END DESCR
                    FROM GCF_ANAGRAFICA WHERE ID_CONTO=@supplierId", new { supplierId })
            : [];
        // Requesters share the same employee list instance as executors.
        detail.Richiedenti = detail.Esecutori;
        detail.Attuazioni = Q("SELECT ID_TIPO_ATTUAZIONE ID,DESCR_TIPO_ATTUAZIONE DESCR FROM MAN_TIPI_ATTUAZIONE_OP ORDER BY SEQUENZA,DESCR_TIPO_ATTUAZIONE");
        // Results are limited to the asset type and sorted for display.
        detail.Esiti = Q("SELECT ID_TIPO_ESITO ID,DESCR_TIPO_ESITO DESCR FROM MAN_TIPI_ESITO_OP WHERE ID_TIPO_CESPITE=@typeId ORDER BY SEQUENZA,DESCR_TIPO_ESITO", new { typeId });
        detail.TipiCosto = conn.Query<InterventoCostoTipo>(@"SELECT ID_MAN_TIPO_COSTO Id,DESCR_TIPO_COSTO Descr,
            CASE WHEN ARTICOLO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Articolo,
            ISNULL(COSTO_UNITARIO,0) CostoUnitario,COD_UM CodUm FROM MAN_TIPI_COSTO WHERE ATTIVO='Y' ORDER BY SEQUENZA,DESCR_TIPO_COSTO").ToList();
        // Only articles in state A, with purchase unit and price (0 when null) used as cost
        // defaults.
        detail.Articoli = conn.Query<InterventoArticoloOption>(@"SELECT ID_ARTICOLO Id,COD_ARTICOLO+' '+DESCR_ARTICOLO Descr,
            COD_ARTICOLO Codice,COD_UM_ACQUISTO CodUm,ISNULL(PZZO_ACQUISTO,0) Prezzo
            FROM ART_ANAGRAFICA WHERE STATO='A' ORDER BY COD_ARTICOLO").ToList();
    }

    /// <summary>Applica la configurazione del tipo operazione selezionato.</summary>
    private static void ApplyTypeConfiguration(IDbConnection conn, InterventoDetail detail, int typeId)
    {
        // Skipped for drafts without a selected type, and when the type row does not exist.
        if (typeId <= 0) return;
        var r = Row(conn.Query("SELECT SHOW_RIFERIMENTI,SHOW_CUSTOMDATA,ID_EVA_REFERENCE_TYPES FROM MAN_TIPI_OPERAZIONI WHERE ID_TIPO_OPERAZIONE=@typeId", new { typeId }).FirstOrDefault());
        if (r is null) return;
        detail.ShowRiferimenti = Cols.IsY(r, "SHOW_RIFERIMENTI");
        detail.ShowCustomData = Cols.IsY(r, "SHOW_CUSTOMDATA");
        detail.ReferenceTypeId = NInt(r, "ID_EVA_REFERENCE_TYPES");
    }
    /// <summary>
    /// Falls back to the id as invariant text when the type is unknown.
    /// </summary>
    private static string TypeDescription(IDbConnection conn, IDbTransaction? tx, int typeId) =>
        conn.QuerySingleOrDefault<string>("SELECT DESCR_TIPO_OPERAZIONE FROM MAN_TIPI_OPERAZIONI WHERE ID_TIPO_OPERAZIONE=@typeId", new { typeId }, tx) ?? typeId.ToString(CultureInfo.InvariantCulture);
    /// <summary>Titolo proprio e titolo del programma di riferimento per il titolo effettivo.</summary>
    private readonly record struct TitleRow(int? ProgramId, string? ProgramTitle, string? OwnTitle);
    /// <summary>
    /// A missing intervention yields the default tuple, so all three values are null.
    /// </summary>
    private static TitleRow ReadTitleRow(IDbConnection conn, IDbTransaction? tx, int id)
    {
        var (programId, programTitle, ownTitle) = conn.QuerySingleOrDefault<(int? ProgramId, string? ProgramTitle, string? OwnTitle)>(@"SELECT M.ID_PROG_OPERAZIONE, P.DESCR_TITOLO_OPERAZIONE, M.DESCR_TITOLO_OPERAZIONE
              FROM MAN_TESTATA_OPERAZIONI M LEFT JOIN MAN_PRG_OPERAZIONI P ON P.ID_PROG_OPERAZIONE=M.ID_PROG_OPERAZIONE
              WHERE M.ID_TESTATA_OP=@id", new { id }, tx);
        return new TitleRow(programId, programTitle, ownTitle);
    }
    /// <summary>Titolo effettivo da validare: in modifica, per un intervento con programma, il titolo salvato
    /// unito a quello del programma; in inserimento con programma, il titolo del programma; altrimenti quello del form.</summary>
    private static string? TitleToValidate(IDbConnection conn, IDbTransaction? tx, InterventoForm f, int? id, TitleRow? saved = null)
    {
        // Existing interventions with a program validate the merged title; those without one, and
        // new forms without a program, use the form title.
        if (id is int overId)
        {
            var row = saved ?? ReadTitleRow(conn, tx, overId);
            if (row.ProgramId is not null) return InterventoDraftRules.EffectiveTitle(row.ProgramTitle, row.OwnTitle);
        }
        else if (f.ProgrammaId is int titleProgramId)
            return conn.QuerySingleOrDefault<string>("SELECT DESCR_TITOLO_OPERAZIONE FROM MAN_PRG_OPERAZIONI WHERE ID_PROG_OPERAZIONE=@titleProgramId", new { titleProgramId }, tx);
        return f.Titolo;
    }
    /// <summary>
    /// Collects every form error and throws them together. The executor notification check applies
    /// only to extraordinary forms, and cost, checklist and document checks run only for an
    /// existing intervention, against its stored rows.
    /// </summary>
    private static void Validate(IDbConnection conn, IDbTransaction? tx, InterventoForm f, string state, int? id, TitleRow? titleRow = null)
    {
        var e = new List<(string Field, string Reason)>();
        if (f.CespiteId <= 0) e.Add(("cespiteId", "Altra anagrafica non valida"));
        if (f.TipoOperazioneId <= 0) e.Add(("tipoOperazioneId", "Il tipo di operazione deve essere indicato!"));
        // A date that fails to parse counts as missing.
        if (f.Data is null || DbDate(f.Data) is null) e.Add(("data", "La data dell'operazione deve essere indicata!"));
        // Only a request (state R) must name its requester.
        if (state == "R" && f.RichiedenteId is null)
            e.Add(("richiedenteId", "Il richiedente dell'operazione deve essere indicato!"));
        // Responsible and executor are required whatever the state; only the requester depends on
        // state R.
        if (f.ResponsabileId is null) e.Add(("responsabileId", "Il responsabile dell'operazione deve essere indicato!"));
        if (f.EsecutoreId is null) e.Add(("esecutoreId", "L'esecutore dell'operazione deve essere indicato!"));
        if (string.IsNullOrWhiteSpace(TitleToValidate(conn, tx, f, id, titleRow)))
            e.Add(("titolo", "Il titolo dell'operazione deve essere indicato!"));
        // Range checks apply only when both ends parse; actual start versus execution compares
        // dates without time.
        if (DbDate(f.DataPrevista) is { } prevista && DbDate(f.DataFinePrevista) is { } fine && prevista > fine)
            e.Add(("dataFinePrevista", "La data di inizio previsto deve essere minore o uguale della data di fine prevista!"));
        if (DbDate(f.DataInizioEffettivo) is { } effettivo && DbDate(f.DataEsecuzione) is { } esecuzione && effettivo.Date > esecuzione.Date)
            e.Add(("dataEsecuzione", "La data di inizio effettiva deve essere minore o uguale della data di esecuzione!"));
        // Equal times pass; only a start strictly after the end fails.
        if (TimeValue(f.OraInizio) is { } inizio && TimeValue(f.OraFine) is { } fineOra && inizio > fineOra)
            e.Add(("oraFine", "L'ora di fine deve essere maggiore dell'ora di inizio."));
        if (f.ProgrammaId is null && f.TipoOperazioneId > 0 && f.EsecutoreId is int executorId)
        {
            // When the type notifies the executor on close, the executor must have a linked user
            // or an email; with neither the save is refused, and the message names the employee
            // or, lacking a name, the id.
            var executor = conn.QuerySingleOrDefault<(string? Descrizione, int? UserId, string? Email)>(@"
                SELECT TOP 1 V.DESCR_DIPENDENTE Descrizione,V.ID_UTENTE UserId,P.E_MAIL Email
                FROM V_UTENTI_DIPENDENTI V
                LEFT JOIN PER_ANAGRAFICA P ON P.ID_DIPENDENTE=V.ID_DIPENDENTE
                WHERE V.ID_DIPENDENTE=@executorId", new { executorId }, tx);
            bool needs = conn.ExecuteScalar<int>(
                @"SELECT COUNT(*) FROM MAN_TIPI_OPERAZIONI
                WHERE ID_TIPO_OPERAZIONE=@typeId AND NOTIFY_EXE_ONCLOSE='Y'",
                new { typeId = f.TipoOperazioneId }, tx) > 0;
            if (needs && executor.UserId is null && string.IsNullOrWhiteSpace(executor.Email))
                e.Add(("esecutoreId", "Per questo tipo intervento sono previste delle notifiche in chiusura all'esecutore. L'esecutore " + (executor.Descrizione ?? executorId.ToString(CultureInfo.InvariantCulture)) + " è un dipendente a cui non è associato un utente Syrilio oppure il dipendente non ha un indirizzo email, non è possibile inviare le notifiche. E' necessario cambiare l'esecutore oppure è possibile asegnare l'indirizzo email nell'anagrafica personale. Non è possibile salvare"));
        }
        if (id is int interventionId)
        {
            // One aggregate over the stored cost rows counts missing dates, missing articles
            // (required by the cost type, or neither type nor article), quantities not above zero
            // and negative prices.
            var costs = Row(conn.QuerySingle(@"SELECT
                SUM(CASE WHEN C.DATA IS NULL THEN 1 ELSE 0 END) MissingDate,
                SUM(CASE WHEN (T.ARTICOLO='Y' AND C.ID_ARTICOLO IS NULL)
                              OR (C.ID_MAN_TIPO_COSTO IS NULL AND C.ID_ARTICOLO IS NULL) THEN 1 ELSE 0 END) MissingArticle,
                SUM(CASE WHEN ISNULL(C.QTA,0)<=0 THEN 1 ELSE 0 END) InvalidQuantity,
                SUM(CASE WHEN ISNULL(C.PREZZO,0)<0 THEN 1 ELSE 0 END) InvalidPrice
                FROM MAN_COSTI C LEFT JOIN MAN_TIPI_COSTO T ON T.ID_MAN_TIPO_COSTO=C.ID_MAN_TIPO_COSTO
                WHERE C.ID_TESTATA_OP=@interventionId", new { interventionId }, tx))!;
            if (Int(costs, "MISSINGDATE") > 0) e.Add(("costi", "Alcune righe costi sono senza data."));
            if (Int(costs, "MISSINGARTICLE") > 0) e.Add(("costi", "Alcune righe costi sono senza articolo."));
            if (Int(costs, "INVALIDQUANTITY") > 0) e.Add(("costi", "Alcune righe costi hanno una quantità errata (deve essere sempre maggiore di zero)."));
            if (Int(costs, "INVALIDPRICE") > 0) e.Add(("costi", "Alcune righe costi hanno un prezzo errato."));
            // Checklist rows without a description are rejected.
            if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM EVA_DOMANDE_EVENTO D
                    WHERE D.ID_TESTATA_OP=@interventionId AND LTRIM(RTRIM(ISNULL(D.DESCR_DOMANDA,'')))=''",
                    new { interventionId }, tx) > 0) e.Add(("checklist", "Alcune righe sono senza descrizione"));
            // Results flagged OSSERVAZIONI='Y' require a note.
            var noteMissing = conn.Query<int>(@"SELECT D.NRO_RIGA FROM EVA_DOMANDE_EVENTO D
                    JOIN MAN_RESULTS_TYPE R ON R.ID_MAN_RESULTS_TYPE=D.ID_MAN_RESULTS_TYPE
                    WHERE D.ID_TESTATA_OP=@interventionId AND R.OSSERVAZIONI='Y'
                      AND LTRIM(RTRIM(ISNULL(D.NOTE,'')))='' ORDER BY D.NRO_RIGA",
                    new { interventionId }, tx).ToList();
            // Lists the positions of every row whose result needs a note and has none, e.g.
            // 'righe: 2, 5'.
            if (noteMissing.Count > 0) e.Add(("checklist", "Le note sono obbligatorie nelle righe: " + string.Join(", ", noteMissing)));
            // Every document row needs a description.
            if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_ALTRI_FILE
                    WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@interventionId
                      AND LTRIM(RTRIM(ISNULL(DESCRIZIONE,'')))=''", new { kord = Kord, interventionId }, tx) > 0)
                e.Add(("documenti", "Per alcuni documenti non è inserita la descrizione."));
        }
        if (e.Count > 0) throw ApiException.ValidationMany(e);
    }

    /// <summary>
    /// Checks a single cost input and throws on the first failure; a zero price is allowed, a zero
    /// quantity is not.
    /// </summary>
    private static void ValidateCost(InterventoCostoInput x)
    {
        if (DbDate(x.Data) is null) throw ApiException.Validation("data", "Alcune righe costi sono senza data.");
        if (x.ArticoloId is null && x.TipoCostoId is null) throw ApiException.Validation("tipoCostoId", "Indicare un tipo costo o un articolo");
        if (x.Quantita <= 0) throw ApiException.Validation("quantita", "La quantità deve essere maggiore di zero");
        if (x.Prezzo < 0) throw ApiException.Validation("prezzo", "Il prezzo non può essere negativo");
    }
    private static void ValidateCostType(IDbConnection c, IDbTransaction? tx, InterventoCostoInput input)
    {
        // Without a cost type there is nothing to check here; ValidateCost already demands a type
        // or an article.
        if (input.TipoCostoId is not int typeId) return;
        // Null when the type is unknown or inactive.
        string? article = c.QuerySingleOrDefault<string>("SELECT ARTICOLO FROM MAN_TIPI_COSTO WHERE ID_MAN_TIPO_COSTO=@typeId AND ATTIVO='Y'", new { typeId }, tx);
        if (article is null) throw ApiException.Validation("tipoCostoId", "Tipo costo non valido");
        // An article is required exactly when the type's ARTICOLO is 'Y' and refused otherwise.
        if (article == "Y" && input.ArticoloId is null) throw ApiException.Validation("articoloId", "Indicare l'articolo per il tipo costo selezionato");
        if (article != "Y" && input.ArticoloId is not null) throw ApiException.Validation("articoloId", "Il tipo costo selezionato non prevede un articolo");
    }
    /// <summary>
    /// Checks references against the database: for extraordinary forms the asset must be active,
    /// the type must suit the asset's type and match PROGRAMMATA, and a program must belong to the
    /// same asset and type.
    /// </summary>
    private static void RequireType(IDbConnection c, IDbTransaction? tx, InterventoForm f)
    {
        // The form itself is the parameter object, so @CespiteId binds to its property.
        if (f.ProgrammaId is null && c.ExecuteScalar<int>("SELECT COUNT(*) FROM CES_ANAGRAFICA WHERE ID_CESPITE=@CespiteId AND ID_STATO_CESPITE<9", f, tx) == 0)
            throw ApiException.Validation("cespiteId", "Non è possibile inserire un intervento per un'anagrafica dismessa");
        string programmed = f.ProgrammaId is null ? "N" : "Y";
        if (c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_TIPI_OPERAZIONI T
                JOIN CES_ANAGRAFICA C ON C.ID_TIPO_CESPITE=T.ID_TIPO_CESPITE
                WHERE C.ID_CESPITE=@CespiteId AND T.ID_TIPO_OPERAZIONE=@TipoOperazioneId
                  AND T.ATTIVO='Y' AND T.PROGRAMMATA=@programmed",
                new { f.CespiteId, f.TipoOperazioneId, programmed }, tx) == 0) throw ApiException.Validation("tipoOperazioneId", "Tipo operazione non valido per l'anagrafica");
        if (f.ProgrammaId is int programId && c.ExecuteScalar<int>("SELECT COUNT(*) FROM MAN_PRG_OPERAZIONI WHERE ID_PROG_OPERAZIONE=@p AND ID_CESPITE=@CespiteId AND ID_TIPO_OPERAZIONE=@TipoOperazioneId",
            new { p = programId, f.CespiteId, f.TipoOperazioneId }, tx) == 0) throw ApiException.Validation("programmaId", "Programma non valido");
    }
    /// <summary>
    /// COSTO_TOTALE = COSTO_FISSO + sum of QTA×PREZZO with nulls as 0, e.g. 40 + 2×10 = 60.
    /// </summary>
    private static void UpdateCostTotal(IDbConnection c, IDbTransaction? tx, int id) => c.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET COSTO_TOTALE=ISNULL(COSTO_FISSO,0)+ISNULL((SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id),0) WHERE ID_TESTATA_OP=@id", new { id }, tx);
    /// <summary>
    /// prefix selects the column set: empty for a plan row read directly, 'PRG_' for Detail's
    /// aliases.
    /// </summary>
    private static InterventoProgramInfo ProgramInfo(IDictionary<string, object?> row, string prefix = "") => new()
    {
        IsAdvance = Cols.IsY(row, prefix + "IS_ADVANCE"), LastExecution = Iso(Value(row, prefix + "LAST_DATA_EXEC")), ScheduledExecution = Iso(Value(row, prefix + "DATA_SCADENZA")),
        FrequencyTypeId = NInt(row, prefix + "ID_TIPO_FREQUENZA"), Frequency = Int(row, prefix + "FREQUENZA"), CalculationBase = Int(row, prefix + "DEF_ALGORITHM_INDEX"),
        Repeats = Cols.IsY(row, prefix + "RIPETIZIONE"), Continuous = Cols.IsY(row, prefix + "RIPETIZIONE_CONTINUA"),
        RepeatUntil = Iso(Value(row, prefix + "RIPETI_FINO_A")), Suspended = Cols.IsY(row, prefix + "SOSPESO"), Mode = NInt(row, prefix + "MODE"),
        CalculationMethod = NInt(row, prefix + "CALCULATION_METHOD"), UnitCode = Str(row, prefix + "COD_UM"), Value = NDec(row, prefix + "VALORE"), LastValue = NDec(row, prefix + "LAST_VALUE"),
        AdvancedFrequencyTypeId = NInt(row, prefix + "ID_TIPO_ADV_FREQUENZA"), AdvancedFrequency = NInt(row, prefix + "ADV_FREQUENZA"), LastDate = Iso(Value(row, prefix + "LAST_DATE"))
    };

    /// <summary>
    /// Prossima esecuzione di un programma ripetuto dopo la chiusura del <paramref name="executionDate"/>;
    /// null se il programma non si ripete o la frequenza non è valida.
    /// </summary>
    internal static DateTime? ProgramNextExecution(IDictionary<string, object?> program, DateTime executionDate)
    {
        // Type 1 adds years, 2 months, 3 weeks, any other value days; the range check below limits
        // it to 1 through 4.
        static DateTime Increment(DateTime value, int type, int amount) => type switch
        {
            1 => value.AddYears(amount), 2 => value.AddMonths(amount), 3 => value.AddDays(amount * 7), _ => value.AddDays(amount)
        };
        // Advance plans and non-repeating plans have no next date.
        if (Cols.IsY(program, "IS_ADVANCE") || !Cols.IsY(program, "RIPETIZIONE")) return null;
        int frequency = Int(program, "FREQUENZA"), frequencyType = Int(program, "ID_TIPO_FREQUENZA");
        // A zero or negative frequency, or a type outside 1–4, gives null rather than a date.
        if (frequency <= 0 || frequencyType < 1 || frequencyType > 4) return null;
        // Due date with time dropped; any other value, including DBNull, gives null.
        DateTime? scheduled = Value(program, "DATA_SCADENZA") switch
        {
            DateTime d => d.Date,
            DateTimeOffset o => o.Date,
            _ => null
        };
        // DEF_ALGORITHM_INDEX 0 counts from the execution date; any other value counts from the
        // due date and needs one.
        bool fromExecution = Int(program, "DEF_ALGORITHM_INDEX") == 0;
        DateTime? start = fromExecution ? executionDate.Date : scheduled;
        if (start is null) return null;
        var next = Increment(start.Value, frequencyType, frequency);
        // From the due date the step repeats until the result lies after both the due date and the
        // execution. Example: type 2 with frequency 3, due in month 0, executed in month 7: 3, 6,
        // then 9 is returned; counting from execution would give month 10. The guard caps the loop
        // at 10000 steps.
        if (!fromExecution && scheduled is DateTime due)
        {
            var floor = executionDate.Date > due ? executionDate.Date : due;
            int guard = 0;
            while (next <= floor && guard++ < 10000) next = Increment(next, frequencyType, frequency);
        }
        return next;
    }

    /// <summary>
    /// Example: planned end 10 days before execution gives 10; execution before planned end gives
    /// 0; without execution the count runs to today; no planned end gives 0.
    /// </summary>
    private static int DelayDays(object? due, object? done) => due is DateTime d ? Math.Max(0, ((done as DateTime?) ?? DateTime.Today).Date.Subtract(d.Date).Days) : 0;
    /// <summary>
    /// Dapper's dynamic rows are converted to dictionaries through AsDict; null stays null.
    /// </summary>
    private static IDictionary<string, object?>? Row(object? x) => x == null ? null : Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object?>)x);
    private static object? Value(IDictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) ? v : null;
    private static string? Str(IDictionary<string, object?> r, string k) => Cols.Str(r, k);
    private static int Int(IDictionary<string, object?> r, string k) => Cols.IntOr(r, k, 0);
    private static int? NInt(IDictionary<string, object?> r, string k) => Cols.Integer(r, k);
    private static decimal Dec(IDictionary<string, object?> r, string k) => NDec(r, k) ?? 0;
    /// <summary>
    /// Null and DBNull give null; other values convert with invariant culture.
    /// </summary>
    private static decimal? NDec(IDictionary<string, object?> r, string k) =>
        Value(r, k) is null or DBNull ? null : Convert.ToDecimal(Value(r, k), CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts only yyyy-MM-dd, optionally followed by THH:mm or THH:mm:ss, and keeps the date
    /// part; blank text or any other format gives null.
    /// </summary>
    private static DateTime? DbDate(string? x) => string.IsNullOrWhiteSpace(x) ? null : DateTime.TryParseExact(x, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
    /// <summary>
    /// Request date combined with the hh:mm request time; the date defaults to today and a missing
    /// or malformed time leaves midnight.
    /// </summary>
    private static DateTime RequestDateTime(InterventoForm form)
    {
        var date = DbDate(form.Data) ?? DateTime.Today;
        return TimeSpan.TryParseExact(form.OraRichiesta, @"hh\:mm", CultureInfo.InvariantCulture, out var time)
            ? date.Date.Add(time) : date;
    }
    /// <summary>
    /// Null without an execution date; a missing or malformed time leaves the date at midnight.
    /// </summary>
    private static DateTime? ExecutionDateTime(InterventoForm form)
    {
        var date = DbDate(form.DataEsecuzione);
        return date is null ? null
            : TimeSpan.TryParseExact(form.OraEsecuzione, @"hh\:mm", CultureInfo.InvariantCulture, out var time)
                ? date.Value.Date.Add(time) : date;
    }
    /// <summary>
    /// DateTime and DateTimeOffset are formatted directly; any other value is turned into text and
    /// must parse through DbDate.
    /// </summary>
    private static string? Iso(object? x) => x is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : x is DateTimeOffset dt ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DbDate(Convert.ToString(x, CultureInfo.InvariantCulture))?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string? Iso(DateTime x) => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Time of day of a DateTime as HH:mm; null for any other value.
    /// </summary>
    private static string? DateTimeTime(object? x) => x is DateTime d ? d.ToString("HH:mm", CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// hh:mm as a fraction of a day, e.g. 06:00 gives 0.25; null on empty or malformed input.
    /// </summary>
    private static double? TimeValue(string? x) => TimeSpan.TryParseExact(x, @"hh\:mm", CultureInfo.InvariantCulture, out var t) ? t.TotalDays : null;
    /// <summary>
    /// Inverse of TimeValue: 0.75 becomes 18:00; null and DBNull give null.
    /// </summary>
    private static string? Time(object? x) => x is null or DBNull ? null : TimeSpan.FromDays(Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
