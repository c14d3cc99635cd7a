/*
 * Persists maintenance work orders (MAN_TESTATA_OPERAZIONI) with their checklist questions,
 * material checklist, cost lines, attachments and custom data, using Dapper on SQL Server. Read
 * methods open one connection per call and build InterventoDetail objects. Draft assembles an
 * unsaved one from an asset and, optionally, a recurring program; Detail loads a stored one with
 * its lookups. Most write methods open their own transaction and pass it to shared static cores.
 * CloseCore validates the close input, reconciles or replaces the checklist, checks the material
 * checklist, closes the head row and reschedules the program. DeleteCascade removes linked rows
 * child-first. Concurrent edits are caught by UPDLOCK reads of the head, program or cost row
 * inside the transaction and by version tokens the client sends back.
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

/// <summary>
/// Work-order persistence. Each database interaction is a named method.
/// </summary>
public partial class InterventiRepository
{
    /// <summary>
    /// Module key that narrows the shared document, reference, custom-data and Qapp-link tables
    /// down to work-order rows. It is passed as KORD_APP, ID_ORIGINE or MODULE_KORD_ID depending on
    /// the table.
    /// </summary>
    private const int Kord = 23;
    /// <summary>
    /// Every public method creates its own connection from this factory and disposes it with a
    /// using declaration before returning.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Used only by DeleteCascade to remove each reference together with its value rows. When no
    /// instance is injected, one is built on the same connection factory.
    /// </summary>
    private readonly RiferimentiWriteRepository _refs;
    /// <summary>
    /// Optional. When it is null, EditableCdata yields an empty set, so no custom-data field counts
    /// as editable for the person.
    /// </summary>
    private readonly IInterventoChecklistCdataPermissions? _cdataPermissions;

    /// <summary>
    /// Error code of the 409 that ReconcileChecklist raises when, on a strict close, the stored
    /// checklist is no longer exactly the set of rows and versions the client loaded.
    /// </summary>
    public const string ChecklistChangedCode = "CHECKLIST_CHANGED";

    internal const string ChecklistChangedMessage =
        "La check list è stata modificata da un altro utente mentre chiudevi l'intervento: è stata ricaricata, verificala e conferma di nuovo.";

    /// <summary>
    /// Members of an active function who are active employees, keyed by employee id. ProgramActor
    /// runs it for a program executor that names a function rather than a person. The ID, DESCR and
    /// DESCR_FUNZIONE aliases are the columns ProgramActor reads.
    /// </summary>
    internal const string FunctionEmployeesSql = @"SELECT VUD.ID_DIPENDENTE ID, VUD.DESCR_DIPENDENTE DESCR, MF.DESCR_FUNZIONE
        FROM MSQ_FUNZIONI MF
        INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = MF.ID_FUNZIONE
        INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPF.ID_DIPENDENTE
        WHERE MF.ATTIVA = 'Y' AND VUD.STATO = 1 AND MF.ID_FUNZIONE = @functionId
        ORDER BY VUD.DESCR_DIPENDENTE";

    /// <summary>
    /// Same membership query, but it returns user ids and drops employees without a user. It is
    /// used for the program's responsible, which the form stores as a user id
    /// (ID_UTENTE_RESPONSABILE) rather than an employee id.
    /// </summary>
    internal const string FunctionUsersSql = @"SELECT VUD.ID_UTENTE ID, VUD.DESCR_UTENTE DESCR, MF.DESCR_FUNZIONE
        FROM MSQ_FUNZIONI MF
        INNER JOIN MSQ_PERS_FUNZIONI MPF ON MPF.ID_FUNZIONE = MF.ID_FUNZIONE
        INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPF.ID_DIPENDENTE
        WHERE MF.ATTIVA = 'Y' AND VUD.STATO = 1 AND VUD.ID_UTENTE IS NOT NULL AND MF.ID_FUNZIONE = @functionId
        ORDER BY VUD.DESCR_DIPENDENTE";

    /// <summary>
    /// Per-type custom-data value tables. DeleteCascade clears the work order's non-model rows from
    /// each one.
    /// </summary>
    private static readonly string[] CdataValueTables =
    {
        "CDATA_BOOLEAN_VALUES", "CDATA_COMBO_VALUES", "CDATA_DATE_VALUES", "CDATA_FLOAT_VALUES",
        "CDATA_INTEGER_VALUES", "CDATA_MEMO_VALUES", "CDATA_TEXT_VALUES", "CDATA_MODULE_VALUES"
    };

    /// <summary>
    /// History counterparts of the value tables. DeleteCascade walks them twice: first by history
    /// list of the work order, then by the checklist question ids (ID_DOMANDE).
    /// </summary>
    private static readonly string[] CdataHistTables =
    {
        "CDATA_HIST_BOOLEAN_VALUES", "CDATA_HIST_COMBO_VALUES", "CDATA_HIST_DATE_VALUES", "CDATA_HIST_FLOAT_VALUES",
        "CDATA_HIST_INTEGER_VALUES", "CDATA_HIST_MEMO_VALUES", "CDATA_HIST_MODULE_VALUES", "CDATA_HIST_TEXT_VALUES"
    };

    /// <summary>Form fields and the labels they are shown with.</summary>
    public static readonly IReadOnlyDictionary<string, string> MergedFields = new Dictionary<string, string>
    {
        ["TipoOperazioneId"] = "Tipo",
        ["Data"] = "Data richiesta",
        ["OraRichiesta"] = "Ora richiesta",
        ["DataPrevista"] = "Data prevista",
        ["DataFinePrevista"] = "Data fine prevista",
        ["DataInizioEffettivo"] = "Data inizio effettivo",
        ["DataEsecuzione"] = "Data esecuzione",
        ["OraEsecuzione"] = "Ora esecuzione",
        ["EsecutoreId"] = "Esecutore",
        ["ResponsabileId"] = "Responsabile",
        ["FornitoreId"] = "Fornitore",
        ["RichiedenteId"] = "Richiedente",
        ["AttuazioneId"] = "Attuazione",
        ["Titolo"] = "Titolo",
        ["DescrizioneHtml"] = "Descrizione",
        ["CostoFisso"] = "Costo fisso",
        ["OrePreviste"] = "Ore previste",
        ["OreEffettive"] = "Ore effettive",
        ["OraInizio"] = "Ora inizio",
        ["OraFine"] = "Ora fine"
    };

    /// <summary>
    /// Both collaborators are optional. The references writer falls back to one built on the same
    /// factory, and missing custom-data permissions mean nothing is editable.
    /// </summary>
    public InterventiRepository(IDbConnectionFactory db, RiferimentiWriteRepository? refs = null,
        IInterventoChecklistCdataPermissions? cdataPermissions = null)
    {
        _db = db;
        _refs = refs ?? new RiferimentiWriteRepository(db);
        _cdataPermissions = cdataPermissions;
    }

    /// <summary>Custom-data fields the current person may enter.</summary>
    private IReadOnlySet<int> EditableCdata(int cespiteId) =>
        _cdataPermissions?.EditableFieldIds(cespiteId) ?? new HashSet<int>();

    /// <summary>
    /// Null when no work order has this id.
    /// </summary>
    public virtual int? CespiteId(int id)
    {
        using var db = _db.Create();
        return db.QuerySingleOrDefault<int?>(
            "SELECT ID_CESPITE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id });
    }

    /// <summary>
    /// Null when the row does not exist. Only the asset id and the raw STATO are read.
    /// </summary>
    public virtual InterventoHead? Head(int id)
    {
        using var db = _db.Create();
        return db.QuerySingleOrDefault<InterventoHead>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id",
            new { id });
    }

    /// <summary>
    /// Rejects editing a closed work order unless the session holds the
    /// privilege to edit closed ones; in that case the state is not read.
    /// </summary>
    private static void EnsureNotClosed(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int id, bool canEditClosed)
    {
        // A privileged session skips the read and therefore takes no UPDLOCK on the head row.
        if (!canEditClosed)
            InterventoClosedEdit.ThrowIfClosed(LockedStato(conn, tx, id), canEditClosed);
    }

    /// <summary>
    /// Reads STATO under UPDLOCK so any write of the row's own or child rows in
    /// the same transaction serializes against a concurrent close. null means the
    /// row no longer exists.
    /// </summary>
    private static string? LockedStato(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int id) =>
        conn.QuerySingleOrDefault<string>(
            "SELECT ISNULL(STATO,'') FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@id", new { id }, tx);

    /// <summary>
    /// True only when the asset exists and its state is below 9. Draft and RequireType treat the
    /// same bound as a dismissed asset.
    /// </summary>
    public virtual bool CanCreateExtraordinary(int cespiteId)
    {
        using var db = _db.Create();
        return db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM CES_ANAGRAFICA WHERE ID_CESPITE=@cespiteId AND ID_STATO_CESPITE<9", new { cespiteId }) > 0;
    }

    /// <summary>
    /// The supplier pickup for the intervention form's "cerca" dialog, narrowed by
    /// substring. The shared visibility predicate is appended via
    /// <see cref="ModuleVisibility.AndWhere"/>. The actual total is reported beside
    /// the capped list.
    /// </summary>
    public virtual InterventoFornitoriResult FindFornitori(VisibilityContext visibility, string? search, int take = 1_000)
    {
        using var db = _db.Create();
        // The cap is applied before it reaches TOP (@take): 0 or a negative take becomes 1, and
        // 5000 becomes 1000.
        take = NormalizeFornitoriTake(take);
        // The trimmed search is wrapped in '%' on both sides. A null or blank search becomes '%%',
        // which matches any non-null value, so only the account type, state and visibility filters
        // remain.
        var p = visibility.ParametersWith(new { take, pattern = "%" + (search ?? string.Empty).Trim() + "%" });
        // The count runs with the same parameters and the same FROM/WHERE as the list, but without
        // TOP, so the result can report how many suppliers the capped list left out.
        var total = db.ExecuteScalar<int>(FornitoriCountSql(visibility), p);
        var rows = db.Query(FornitoriLookupSql(visibility), p).Select(Row).Select(r => new InterventoFornitoreOption(
            Int(r, "ID"), Str(r, "CODICE"), Str(r, "DESCR"), Str(r, "COMUNE"), Str(r, "TIPO"))).ToList();
        return new InterventoFornitoriResult(rows, total);
    }

    /// <summary>The repository's cap on the supplier list.</summary>
    internal static int NormalizeFornitoriTake(int take) => Math.Clamp(take, 1, 1_000);

    /// <summary>
    /// Same conditions for the list and the count; the count ignores the cap so the
    /// view can say how much it did not show.
    /// </summary>
    private static string FornitoriFromSql(VisibilityContext visibility) => @"
            FROM GCF_ANAGRAFICA GCF
            INNER JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = GCF.PARENT_PROF_ID
            INNER JOIN GCF_TIPI_CONTO GTC ON GCF.ID_TIPO_CONTO = GTC.ID_TIPI_CLIFOR
            WHERE (GCF.COD_CONTO LIKE @pattern OR GCF.RAGIONE_SOCIALE LIKE @pattern
                   OR GCF.COMUNE LIKE @pattern OR GTC.DESCR_TIPO_CONTO LIKE @pattern)
              AND GTC.ID_TIPO_CONTO IN (2, 3)
              AND GCF.STATO_CONTO <> 'C'
              AND GCF.STATO_CONTO <> 'P'
              " + ModuleVisibility.AndWhere(5, "GCF", visibility);

    /// <summary>
    /// DISTINCT on the account id in both the count and the list, so a supplier the joins repeat is
    /// counted and listed once.
    /// </summary>
    internal static string FornitoriCountSql(VisibilityContext visibility) => @"
            SELECT COUNT(DISTINCT GCF.ID_CONTO)
            " + FornitoriFromSql(visibility);

    internal static string FornitoriLookupSql(VisibilityContext visibility) => @"
            SELECT DISTINCT TOP (@take) GCF.ID_CONTO AS ID, GCF.COD_CONTO AS CODICE,
                   GCF.RAGIONE_SOCIALE AS DESCR, GCF.COMUNE, GTC.DESCR_TIPO_CONTO AS TIPO
            " + FornitoriFromSql(visibility) + @"
            ORDER BY GCF.RAGIONE_SOCIALE";

    /// <summary>
    /// Builds an unsaved work order (Id 0) without writing anything. With a program id it is
    /// prefilled from that program's row, checklist and materials. Without one it is an
    /// extraordinary order prefilled from the chosen or only available type. The state is "R" when
    /// no planned date was set and "A" otherwise, so an extraordinary draft always starts as "R".
    /// </summary>
    public virtual InterventoDetail? Draft(int cespiteId, int? programId, int userId,
        InterventoCapabilities capabilities, int? selectedTypeId = null, int? sourceInterventoId = null)
    {
        using var db = _db.Create();
        var cespite = db.Query(@"SELECT CA.ID_CESPITE,CA.ID_TIPO_CESPITE,CA.ID_STATO_CESPITE,
                CA.ID_REFERENTE,CA.ID_RESPONSABILE,CA.COD_CESPITE,CA.DESCR_CESPITE,CA.NRO_IDENTIFICAZIONE,
                CT.DESCR_TIPO_CESPITE,U.DESCR_UBICAZIONE,G.RAGIONE_SOCIALE AS PROPRIETARIO,
                VB.DESCR_DIPENDENTE AS RESPONSABILE_BENE,NR.DESCR_UTENTE AS REFERENTE_BENE
            FROM CES_ANAGRAFICA CA
            JOIN CES_TIPI_CESPITE CT ON CT.ID_TIPI_INFRSTR=CA.ID_TIPO_CESPITE
            LEFT JOIN CES_TAB_UBICAZIONI U ON U.ID_UBICAZIONE=CA.ID_UBICAZIONE
            LEFT JOIN GCF_ANAGRAFICA G ON G.ID_CONTO=CA.ID_CONTO_PROPRIETA
            LEFT JOIN V_UTENTI_DIPENDENTI VB ON VB.ID_DIPENDENTE=CA.ID_RESPONSABILE
            LEFT JOIN NGT_UTENTI NR ON NR.ID_UTENTE=CA.ID_REFERENTE
            WHERE CA.ID_CESPITE=@cespiteId", new { cespiteId }).Select(Row).FirstOrDefault();
        // A program draft skips the dismissed-asset check. Only extraordinary drafts are refused
        // for an asset whose state is 9 or more.
        if (cespite is null) throw ApiException.NotFound("Altra anagrafica non trovata");
        if (programId is null && Int(cespite, "ID_STATO_CESPITE") >= 9)
            throw ApiException.Validation("cespiteId", "Non è possibile inserire un intervento per un'anagrafica dismessa");
        // Local time supplies both the default request date and the request time, formatted as
        // HH:mm.
        var now = DateTime.Now;
        // A copy source must exist, belong to the same asset, and only seed an extraordinary
        // order. These three checks run in that order, so a missing source reports not found
        // first.
        if (sourceInterventoId is int sourceInterventoValue)
        {
            var sourceCespiteId = db.QuerySingleOrDefault<int?>(
                "SELECT ID_CESPITE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@sourceId",
                new { sourceId = sourceInterventoValue });
            if (sourceCespiteId is null)
                throw ApiException.NotFound("Intervento di origine non trovato");
            if (sourceCespiteId != cespiteId)
                throw ApiException.Validation("sourceInterventoId",
                    "L'intervento di origine non appartiene al bene selezionato");
            if (programId is not null)
                throw ApiException.Validation("sourceInterventoId",
                    "Da un intervento esistente si può creare soltanto un intervento straordinario");
        }
        var form = new InterventoForm
        {
            CespiteId = cespiteId,
            ProgrammaId = programId,
            SourceInterventoId = sourceInterventoId,
            Data = Iso(now),
            OraRichiesta = now.ToString("HH:mm", CultureInfo.InvariantCulture)
        };
        string? type = null;
        InterventoProgramInfo? program = null;
        decimal programCost = 0;
        var materialChecklistAcceptAll = false;
        var functionChoices = new List<InterventoFunctionChoice>();
        string? executorFunction = null;
        // The program must belong to this asset and be a leaf (IS_FATHER='N'); otherwise the draft
        // fails with not found.
        if (programId is int pid)
        {
            var draft = db.Query(@"SELECT P.*,T.DESCR_TIPO_OPERAZIONE,T.DEF_ALGORITHM_INDEX,
                    dbo.sf_GetMaxDATA_EXEC(P.ID_PROG_OPERAZIONE) AS LAST_DATA_EXEC,
                    P.COSTO_FISSO AS COSTO_PREVISTO,U.COD_UM
                FROM MAN_PRG_OPERAZIONI P
                JOIN MAN_TIPI_OPERAZIONI T ON T.ID_TIPO_OPERAZIONE=P.ID_TIPO_OPERAZIONE
                LEFT JOIN MAN_UM U ON U.ID_UM=P.ID_UM
                WHERE P.ID_CESPITE=@cespiteId AND P.ID_PROG_OPERAZIONE=@prg AND P.IS_FATHER='N'",
                new { cespiteId, prg = pid }).Select(Row).FirstOrDefault();
            if (draft is null) throw ApiException.NotFound("Programma non trovato");
            program = ProgramInfo(draft);
            programCost = Dec(draft, "COSTO_PREVISTO");
            materialChecklistAcceptAll = draft.IsY("ACCEPT_ALL_MAT_CHKLIST");
            form.TipoOperazioneId = Int(draft, "ID_TIPO_OPERAZIONE");
            (form.ResponsabileId, _) = ProgramActor(db, draft, "ID_RESPONSABILE",
                "IS_FUNCTION_RESPONSIBLE", FunctionUsersSql, "responsabileId",
                "Seleziona l'utente responsabile dell'intervento", functionChoices);
            (form.EsecutoreId, executorFunction) = ProgramActor(db, draft, "ID_ESECUTORE",
                "IS_FUNCTION", FunctionEmployeesSql, "esecutoreId",
                "Seleziona l'utente esecutore dell'intervento", functionChoices);
            form.FornitoreId = NInt(draft, "ID_CONTO_FORNITORE");
            form.Titolo = InterventoDraftRules.InitialTitle(true, Str(draft, "DESCR_TITOLO_OPERAZIONE"));
            // Entity-encoded once at the intake boundary; the editor decodes it for display.
            form.DescrizioneHtml = System.Net.WebUtility.HtmlEncode(Str(draft, "NOTE") ?? "");
            // The request date becomes the program's due date when one is set; otherwise it keeps
            // today.
            form.Data = Iso(Value(draft, "DATA_SCADENZA")) ?? form.Data;
            form.DataPrevista = Iso(Value(draft, "DATA_SCADENZA"));
            // Planned end = planned start + GIORNI_INTERVENTO_PREVISTI days, so 5 days gives the
            // day five days after the due day. Without a due date both stay null, because
            // DbDate(null) is null.
            var days = NInt(draft, "GIORNI_INTERVENTO_PREVISTI") ?? 0;
            form.DataFinePrevista = Iso(DbDate(form.DataPrevista)?.AddDays(days));
            form.CostoFisso = Dec(draft, "COSTO_FISSO");
            form.OrePreviste = NDec(draft, "ORE_LAVORO_PREVISTE");
            // Actual hours are prefilled from the planned hours so the close form starts with a
            // value.
            form.OreEffettive = form.OrePreviste;
            form.OraInizio = Time(Value(draft, "ORA_INIZIO"));
            form.OraFine = Time(Value(draft, "ORA_FINE"));
        }
        else
        {
            // In the extraordinary branch the requester is the current user's linked employee; it
            // stays null if the user has none.
            form.RichiedenteId = db.QuerySingleOrDefault<int?>(
                "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@userId", new { userId });
            // Only active, non-programmed types defined for this asset's type are offered, in
            // SEQUENZA then description order.
            var typeRows = db.Query(@"SELECT ID_TIPO_OPERAZIONE,DESCR_TIPO_OPERAZIONE,DESCR_PROPOSTA
                FROM MAN_TIPI_OPERAZIONI
                WHERE ID_TIPO_CESPITE=@typeId AND PROGRAMMATA='N' AND ATTIVO='Y'
                ORDER BY SEQUENZA,DESCR_TIPO_OPERAZIONE",
                new { typeId = Int(cespite, "ID_TIPO_CESPITE") }).Select(Row).ToList();
            // When exactly one type qualifies and the caller chose none, it is preselected, so the
            // title, description and people are filled without a second round trip.
            if (selectedTypeId is null && typeRows.Count == 1)
                selectedTypeId = Int(typeRows[0], "ID_TIPO_OPERAZIONE");
            if (selectedTypeId is int typeId)
            {
                // A chosen type that is not in the offered list is rejected instead of being
                // silently dropped.
                var row = typeRows.FirstOrDefault(x => Int(x, "ID_TIPO_OPERAZIONE") == typeId)
                    ?? throw ApiException.Validation("tipoOperazioneId",
                        "Tipo operazione straordinaria non valido per l'anagrafica");
                form.TipoOperazioneId = typeId;
                type = Str(row, "DESCR_TIPO_OPERAZIONE");
                form.Titolo = InterventoDraftRules.InitialTitle(false, type);
                form.DescrizioneHtml = System.Net.WebUtility.HtmlEncode(Str(row, "DESCR_PROPOSTA") ?? "");
                // The responsible defaults to the asset's referent user, and the executor to the
                // employee linked to that user, when there is one.
                form.ResponsabileId = NInt(cespite, "ID_REFERENTE");
                if (form.ResponsabileId is int rid) form.EsecutoreId = db.QuerySingleOrDefault<int?>(
                    "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@referenteId", new { referenteId = rid });
            }
        }
        var detail = new InterventoDetail
        {
            Id = 0,
            IdTipoCespite = Int(cespite, "ID_TIPO_CESPITE"),
            Stato = form.DataPrevista is null ? "R" : "A",
            Form = form,
            Cespite = $"{Str(cespite, "COD_CESPITE")} {Str(cespite, "DESCR_CESPITE")}".Trim(),
            TipoCespite = Str(cespite, "DESCR_TIPO_CESPITE"),
            Ubicazione = Str(cespite, "DESCR_UBICAZIONE"),
            Proprietario = Str(cespite, "PROPRIETARIO"),
            NumeroIdentificazione = Str(cespite, "NRO_IDENTIFICAZIONE"),
            ResponsabileBene = Str(cespite, "RESPONSABILE_BENE"),
            ReferenteBene = Str(cespite, "REFERENTE_BENE"),
            ImmessoDa = db.QuerySingleOrDefault<string>("SELECT DESCR_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@userId", new { userId }),
            TipoOperazione = type,
            Richiedente = EmployeeName(db, form.RichiedenteId),
            Esecutore = EmployeeName(db, form.EsecutoreId),
            Program = program,
            CostoPrevisto = programCost,
            Capabilities = capabilities,
            // A program's work order starts from the program's checklist template.
            Checklist = programId is int draftProgramId
                ? DraftChecklist(db, cespiteId, draftProgramId) : Array.Empty<InterventoChecklistRow>(),
        };
        // A program draft's rows carry no results yet, so this gives 3 when the template has rows
        // and 1 when it has none.
        detail.ChecklistStatus = ChecklistStatus(detail.Checklist);
        detail.MaterialChecklist = programId is int materialProgramId
            ? DraftMaterials(db, cespiteId, materialProgramId) : Array.Empty<InterventoMaterialRow>();
        detail.MaterialChecklistStatus = MaterialChecklistStatus(detail.MaterialChecklist);
        detail.MaterialChecklistAcceptAll = materialChecklistAcceptAll;
        detail.FunctionChoices = functionChoices;
        detail.EsecutoreFunzione = executorFunction;
        // Result types, lookups and type flags are filled last, because they depend on the type id
        // the branches above may have set.
        detail.ChecklistResults = ChecklistResults(db, Int(cespite, "ID_TIPO_CESPITE"));
        // The last argument tells FillLookups to offer non-programmed types for an extraordinary
        // draft and programmed ones for a program draft.
        FillLookups(db, detail, Int(cespite, "ID_TIPO_CESPITE"), form.TipoOperazioneId, programId is null);
        ApplyTypeConfiguration(db, detail, form.TipoOperazioneId);
        return detail;
    }

    /// <summary>
    /// Loads a stored work order with asset, people, program and cost data, plus its checklist and
    /// material checklist. Returns null when the id does not exist.
    /// </summary>
    public virtual InterventoDetail? Detail(int id, InterventoCapabilities capabilities)
    {
        using var db = _db.Create();
        var head = db.Query(@"SELECT M.*,CA.ID_TIPO_CESPITE,CA.COD_CESPITE,CA.DESCR_CESPITE,CA.NRO_IDENTIFICAZIONE,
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
                    OR " + QappDataLinks.Exists("M.ID_TESTATA_OP", Kord) + @"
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
          WHERE M.ID_TESTATA_OP=@id", new { id }).Select(Row).FirstOrDefault();
        if (head is null) return null;
        // Sum of quantity × price over the cost lines, with null parts treated as 0; no lines
        // gives 0.
        var cost = db.QuerySingleOrDefault<decimal?>(
            "SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id", new { id }) ?? 0;
        // The editable form comes from the same mapper the close patch uses. The program's title
        // is passed so EffectiveTitle can choose between it and the order's own title.
        var form = EditableFormOf(head, Str(head, "PRG_DESCR_TITOLO_OPERAZIONE"));
        form.CespiteId = Int(head, "ID_CESPITE");
        form.ProgrammaId = NInt(head, "ID_PROG_OPERAZIONE");
        // A token over the InterventoSnapshot.Columns of the head row as read here, carried in the
        // form.
        form.SnapshotHash = RowVersionToken.Of(head, InterventoSnapshot.Columns);
        // CostoTotale is recomputed here as the fixed cost plus the live cost-line sum; the stored
        // COSTO_TOTALE column is not read.
        var detail = new InterventoDetail
        {
            Id = id,
            IdTipoCespite = Int(head, "ID_TIPO_CESPITE"),
            Stato = Str(head, "STATO"),
            Form = form,
            Cespite = $"{Str(head, "COD_CESPITE")} {Str(head, "DESCR_CESPITE")}".Trim(),
            TipoCespite = Str(head, "DESCR_TIPO_CESPITE"),
            Ubicazione = Str(head, "DESCR_UBICAZIONE"),
            Proprietario = Str(head, "PROPRIETARIO"),
            NumeroIdentificazione = Str(head, "NRO_IDENTIFICAZIONE"),
            ResponsabileBene = Str(head, "RESPONSABILE_BENE"),
            ReferenteBene = Str(head, "REFERENTE_BENE"),
            ImmessoDa = Str(head, "IMMESSO_DA"),
            TipoOperazione = Str(head, "DESCR_TIPO_OPERAZIONE"),
            Richiedente = Str(head, "RICHIEDENTE_DESCR") ?? Str(head, "RICHIEDENTE"),
            Esecutore = Str(head, "ESECUTORE"),
            Responsabile = Str(head, "RESPONSABILE"),
            Fornitore = Str(head, "FORNITORE"),
            Esito = Str(head, "DESCR_TIPO_ESITO"),
            Attuazione = Str(head, "DESCR_TIPO_ATTUAZIONE"),
            DataChiusura = Iso(Value(head, "DATA_CHIUSURA")),
            UtenteChiusura = Str(head, "UTENTE_CHIUSURA"),
            NoteChiusura = Str(head, "NOTE_DI_CHIUSURA"),
            CostoRighe = cost,
            CostoTotale = Dec(head, "COSTO_FISSO") + cost,
            CostoPrevisto = Dec(head, "COSTO_PREVISTO"),
            GiorniRitardo = DelayDays(Value(head, "DATA_FINE_PREVISTA"), Value(head, "DATA_EXEC")),
            ChecklistStatus = Int(head, "STATO_CKL"),
            // The raw stored value, like ChecklistStatus / Stato.
            InterventoStatus = Str(head, "INTERVENTO_STATUS"),
            LastValue = Str(head, "LAST_VALUE"),
            ShowRiferimenti = head.IsY("SHOW_RIFERIMENTI"),
            ShowCustomData = head.IsY("SHOW_CUSTOMDATA"),
            HasCollegamenti = head.IsY("HAS_COLLEGAMENTI"),
            // A work order without a program carries NULL program columns.
            Program = form.ProgrammaId is null ? null : ProgramInfo(head, "PRG_"),
            Capabilities = capabilities,
            Costi = Costs(db, id),
            Checklist = WithCdataValues(db, Checklist(db, id)),
            ChecklistResults = ChecklistResults(db, Int(head, "ID_TIPO_CESPITE")),
            MaterialChecklist = Materials(db, id),
        };
        // Replaces the stored STATO_CKL value set in the initializer with a status computed from
        // the rows just loaded. The same applies to the material status below.
        detail.ChecklistStatus = ChecklistStatus(detail.Checklist);
        detail.MaterialChecklistStatus = MaterialChecklistStatus(detail.MaterialChecklist);
        // Takes the accept-all flag from the program behind the first material row found. With no
        // material rows the scalar is null and the flag is false.
        detail.MaterialChecklistAcceptAll = db.ExecuteScalar<string>(@"SELECT TOP 1 P.ACCEPT_ALL_MAT_CHKLIST
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            JOIN MAN_PRG_OPERAZIONI P ON P.ID_PROG_OPERAZIONE=M.ID_PROG_OPERAZIONE WHERE I.ID_TESTATA_OP=@id", new { id }) == "Y";
        FillLookups(db, detail, Int(head, "ID_TIPO_CESPITE"), form.TipoOperazioneId, form.ProgrammaId is null);
        return detail;
    }

    /// <summary>
    /// Inserts the work order through CreateCore inside one transaction; nothing is kept if
    /// CreateCore throws.
    /// </summary>
    public virtual int Create(InterventoForm form, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var id = CreateCore(conn, tx, form, userId, EditableCdata);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Inserts and immediately closes a program's work order in one transaction. Both steps commit
    /// together or not at all.
    /// </summary>
    public virtual int CreateAndClose(InterventoForm form, InterventoCloseInput input, int userId)
    {
        if (form.ProgrammaId is not int programId || programId <= 0)
            throw ApiException.Validation("programmaId", "Indicare il programma da chiudere");
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // UPDLOCK,HOLDLOCK on the program row serializes concurrent create-and-close calls for the
        // same program. A second caller waits here and then sees the first caller's order in the
        // open-order count.
        var program = conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_PRG_OPERAZIONI WITH (UPDLOCK,HOLDLOCK)
            WHERE ID_PROG_OPERAZIONE=@programId AND ID_CESPITE=@CespiteId AND ID_TIPO_OPERAZIONE=@TipoOperazioneId",
            new { programId, form.CespiteId, form.TipoOperazioneId }, tx);
        if (program == 0)
            throw ApiException.Validation("programmaId", "Programma non valido");
        // Refuses to create another order while the program has a work order whose state is not
        // 'C'.
        var open = conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_TESTATA_OPERAZIONI
            WHERE ID_PROG_OPERAZIONE=@programId AND STATO<>'C'", new { programId }, tx);
        if (open > 0)
            throw ApiException.Validation("programmaId",
                "Esiste già un intervento aperto per questo programma. Aggiornare la griglia e aprire l'intervento esistente.");
        var id = CreateCore(conn, tx, form, userId, EditableCdata);
        // justCreated makes CloseCore replace the just-inserted template checklist wholesale and
        // match material rows by their template id.
        CloseCore(conn, tx, id, input, userId, EditableCdata, justCreated: true);
        tx.Commit();
        return id;
    }

    /// <summary>The editable subset of a work-order row (no advances, no action plan). Shared with the close patch.</summary>
    internal static InterventoForm EditableFormOf(IDictionary<string, object?> r, string? programTitle)
    {
        // The stored HTML note is taken without its body wrapper; an empty result falls back to
        // the plain-text note below.
        var html = NoteHtml.UnwrapBody(Str(r, "DESCR_OPERAZIONE_HTML"));
        return new()
        {
            TipoOperazioneId = Int(r, "ID_TIPO_OPERAZIONE"),
            Data = Iso(Value(r, "DATA")),
            OraRichiesta = DateTimeTime(Value(r, "DATA")),
            DataPrevista = Iso(Value(r, "DATA_PREVISTA")),
            DataFinePrevista = Iso(Value(r, "DATA_FINE_PREVISTA")),
            DataInizioEffettivo = Iso(Value(r, "DATA_INIZIO_EFFETTIVO")),
            DataEsecuzione = Iso(Value(r, "DATA_EXEC")),
            OraEsecuzione = DateTimeTime(Value(r, "DATA_EXEC")),
            EsecutoreId = NInt(r, "ID_RESPONSABILE"),
            ResponsabileId = NInt(r, "ID_UTENTE_RESPONSABILE"),
            FornitoreId = NInt(r, "ID_CONTO_FORNITORE"),
            RichiedenteId = NInt(r, "ID_DIP_RICHIEDENTE"),
            AttuazioneId = NInt(r, "ID_TIPO_ATTUAZIONE"),
            Titolo = InterventoDraftRules.EffectiveTitle(programTitle, Str(r, "DESCR_TITOLO_OPERAZIONE")),
            // The plain-text note is entity-encoded and used only as a fallback
            // when the HTML note is absent.
            DescrizioneHtml = html.Length > 0
                ? html
                : System.Net.WebUtility.HtmlEncode(Str(r, "DESCR_OPERAZIONE_TXT") ?? ""),
            CostoFisso = Dec(r, "COSTO_FISSO"),
            OrePreviste = NDec(r, "ORE_LAVORO_PREVISTE"),
            OreEffettive = NDec(r, "ORE_LAVORO_EFFETTIVE"),
            OraInizio = Time(Value(r, "ORA_INIZIO")),
            OraFine = Time(Value(r, "ORA_FINE"))
        };
    }

    /// <summary>
    /// Runs every save validation inside a transaction and then rolls it back, so it only reports
    /// errors and writes nothing. The work order must exist under the asset given in the form.
    /// </summary>
    public virtual void ValidateSave(int id, InterventoForm form)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var stato = conn.QuerySingleOrDefault<string>(
            "SELECT STATO FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id AND ID_CESPITE=@CespiteId",
            new { id, form.CespiteId }, tx);
        if (stato is null) throw ApiException.NotFound("Intervento non trovato");
        // The title row is read once and handed to Validate, so TitleToValidate does not query it
        // again.
        var saved = ReadTitleRow(conn, tx, id);
        Validate(conn, tx, form, stato, id, saved);
        RequireType(conn, tx, form, saved.ProgramId);
        tx.Rollback();
    }

    /// <summary>
    /// Closes an existing work order in its own transaction. Reconciliation against the client's
    /// loaded rows is strict.
    /// </summary>
    public virtual void Close(int id, InterventoCloseInput input, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        CloseCore(conn, tx, id, input, userId, EditableCdata);
        tx.Commit();
    }

    /// <summary>
    /// The close UPDATE and its child writes, shared by <see cref="Close"/>
    /// (stored checklist rows) and <see cref="CreateAndClose"/> (just-inserted
    /// template rows). When <paramref name="justCreated"/> is false the stored
    /// checklist is reconciled against the rows the caller loaded, and a row
    /// changed since is a conflict.
    /// </summary>
    private static void CloseCore(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int id,
        InterventoCloseInput input, int userId, Func<int, IReadOnlySet<int>> editableCdataOf,
        bool justCreated = false)
    {
        if (input.EsitoId <= 0) throw ApiException.Validation("esitoId", "Indicare l'esito");
        if (input.Costo < 0) throw ApiException.Validation("costo",
            "Il costo dell'operazione deve essere maggiore o uguale a zero");
        if (input.OreEffettive is < 0) throw ApiException.Validation("oreEffettive",
            "Le ore effettive devono essere maggiori o uguali a zero");
        var executedDate = DbDate(input.DataEsecuzione)
            ?? throw ApiException.Validation("dataEsecuzione", "Indicare la data di esecuzione dell'intervento");
        // Only the day is compared, so an execution later today is still accepted.
        if (executedDate.Date > DateTime.Today)
            throw ApiException.Validation("dataEsecuzione", "La data di esecuzione deve essere minore o uguale alla data odierna");
        // A missing time counts as 0, the start of the day. If a start time is given with no end
        // time, the start is greater than 0 and is rejected: 09:00 gives 0.375 > 0.
        var start = TimeValue(input.OraInizio) ?? 0;
        var end = TimeValue(input.OraFine) ?? 0;
        if (start > end) throw ApiException.Validation("oraFine", "L'ora di fine deve essere maggiore dell'ora di inizio");
        // The execution time is added as a day fraction: 14:30 adds 0.604… of a day to the
        // execution day.
        var executedAt = executedDate.Date.AddDays(TimeValue(input.OraEsecuzione) ?? 0);
        // A missing row yields the default tuple, whose CespiteId 0 is reported as not found.
        var current = conn.QuerySingleOrDefault<(int CespiteId, string? Stato, int? ProgramId)>(@"SELECT ID_CESPITE CespiteId,STATO Stato,ID_PROG_OPERAZIONE ProgramId FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        if (current.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        if (current.Stato == "C") throw ApiException.Validation("intervento", "L'intervento risulta già chiuso");
        // State "T" orders are refused here; SaveChecklist also treats their checklist as
        // read-only.
        if (current.Stato == "T") throw ApiException.Validation("intervento",
            "Un intervento Tag Application non può essere chiuso da questa funzione");
        var rows = input.Checklist ?? Array.Empty<InterventoChecklistRow>();
        // A just-created order has only template rows, so they are replaced. An existing order is
        // reconciled strictly against the rows and versions the client loaded. Either way every
        // row must carry a result.
        var checklistState = justCreated
            ? ReplaceChecklist(conn, tx, id, current.CespiteId, rows, requireComplete: true, userId, editableCdataOf)
            : ReconcileChecklist(conn, tx, id, current.CespiteId, rows,
                input.ChecklistKnown ?? Array.Empty<KnownRow>(), requireComplete: true, strict: true, userId, editableCdataOf);
        // The material checklist is checked before the head is closed, so a mandatory item not
        // acknowledged aborts the whole close.
        SaveMaterialChecklistCore(conn, tx, id, input.MaterialChecklist ?? Array.Empty<InterventoMaterialCloseRow>(), justCreated);
        // The state guard in the WHERE clause makes a concurrent close or a Tag Application order
        // affect no row. COSTO_TOTALE is the input cost plus the current cost-line sum, computed
        // with the same formula as UpdateCostTotal.
        var updated = conn.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET STATO='C',ID_TIPO_ESITO=@EsitoId,
          COSTO_FISSO=@Costo,COSTO_TOTALE=@Costo+ISNULL((SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id),0),
          DATA_CHIUSURA=GETDATE(),DATA_EXEC=@executedAt,ID_UTENTE_CHIUSURA=@userId,NOTE_DI_CHIUSURA=@Note,
          STATO_CKL=@checklistState,ORE_LAVORO_EFFETTIVE=@OreEffettive,ORA_INIZIO=@start,ORA_FINE=@end,INTERVENTO_STATUS='N'
          WHERE ID_TESTATA_OP=@id AND STATO NOT IN ('C','T')",
            new { id, input.EsitoId, input.Costo, executedAt, userId, input.Note, checklistState,
                  input.OreEffettive, start, end }, tx);
        if (updated == 0) throw ApiException.NotFound("Intervento non trovato o non modificabile");
        // Only orders linked to a program reach this branch; the program row is locked for the
        // rest of the transaction.
        if (current.ProgramId is int programId && programId > 0)
        {
            var program = conn.QuerySingle(@"SELECT P.IS_ADVANCE,P.RIPETIZIONE,
                    P.ID_TIPO_FREQUENZA,P.FREQUENZA,T.DEF_ALGORITHM_INDEX,P.DATA_SCADENZA,
                    P.NOTIFY_ONCLOSE,P.NOTIFY_ONEXECUTION,P.NOTIFY_INADVANCE,P.NOTIFY_DELAYS,P.NOTIFY_DELAYS_CONTINUE
                FROM MAN_PRG_OPERAZIONI P WITH (UPDLOCK,HOLDLOCK)
                JOIN MAN_TIPI_OPERAZIONI T ON T.ID_TIPO_OPERAZIONE=P.ID_TIPO_OPERAZIONE
                WHERE P.ID_PROG_OPERAZIONE=@programId", new { programId }, tx);
            var programRow = Row((object)program)!;
            // A non-advance program gets its next due date from ProgramNextExecution. That method
            // returns null for a program without RIPETIZIONE, which writes DATA_SCADENZA as NULL.
            if (!programRow.IsY("IS_ADVANCE"))
            {
                var next = ProgramNextExecution(programRow, executedDate);
                conn.Execute(@"UPDATE MAN_PRG_OPERAZIONI SET DATA_SCADENZA=@nextExecution,
                        DATA_ULTIMA=GETDATE(),ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE()
                    WHERE ID_PROG_OPERAZIONE=@programId", new { programId, nextExecution = next, userId }, tx);
            }
            else
            {
                // An advance program only has its last-run and audit stamps updated; its due date
                // is left as stored.
                conn.Execute(@"UPDATE MAN_PRG_OPERAZIONI SET DATA_ULTIMA=GETDATE(),
                        ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE()
                    WHERE ID_PROG_OPERAZIONE=@programId", new { programId, userId }, tx);
            }
            // Notification types are passed only for a repeating program; otherwise the list is
            // empty.
            ProgramNotifications.OnInterventoClosed(conn, tx, current.CespiteId, programId, id,
                programRow.IsY("RIPETIZIONE") ? ProgramNotifications.EnabledTypes(programRow) : new List<string>());
            // A program's order returns here, so InterventoCloseNotifications.Send runs only for
            // orders without a program.
            return;
        }
        InterventoCloseNotifications.Send(conn, tx, id, userId);
    }

    /// <summary>
    /// Reopens a closed order by clearing the closing fields. Only the head row is changed: cost
    /// lines, checklist, COSTO_TOTALE and any program due date moved by the close stay as they are.
    /// </summary>
    public virtual void Reopen(int id)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The separate existence count lets a missing id report not found, while an existing but
        // not-closed order reports a validation error.
        var current = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id }, tx);
        if (current == 0) throw ApiException.NotFound("Intervento non trovato");
        var updated = conn.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET
            STATO='A',ID_TIPO_ESITO=NULL,ID_UTENTE_CHIUSURA=NULL,DATA_EXEC=NULL,
            DATA_INIZIO_EFFETTIVO=NULL,DATA_CHIUSURA=NULL,NOTE_DI_CHIUSURA=NULL
            WHERE ID_TESTATA_OP=@id AND STATO='C'", new { id }, tx);
        if (updated == 0) throw ApiException.Validation("intervento", "L'intervento non risulta chiuso");
        tx.Commit();
    }

    /// <summary>
    /// The reason this work order may not be deleted, or null — exposed so the
    /// page knows before the user tries.
    /// </summary>
    public virtual string? DeleteBlockReason(int id)
    {
        using var db = _db.Create();
        var stato = db.QuerySingleOrDefault<string>(
            "SELECT STATO FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", new { id });
        // The same rule Delete applies, read outside any transaction, so the answer can be stale
        // by the time a delete runs.
        return InterventoDeleteRule.BlockReason(stato);
    }

    /// <summary>
    /// Rechecks the delete rule on the state read inside the delete transaction, then cascades and
    /// commits.
    /// </summary>
    public virtual void Delete(int id)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var current = conn.QuerySingleOrDefault<(int CespiteId, string? Stato)>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id",
            new { id }, tx);
        if (current.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        var reason = InterventoDeleteRule.BlockReason(current.Stato);
        if (reason is not null) throw ApiException.Validation("intervento", reason);
        DeleteCascade(conn, tx, id, current.CespiteId);
        tx.Commit();
    }

    /// <summary>
    /// Deletes the work order with its attachments, references, custom data,
    /// costs, checklists and finally the head row.
    /// </summary>
    public virtual void DeleteCascade(IDbConnection conn, IDbTransaction? tx, int id, int cespiteId)
    {
        var key = new { id };
        // The spreadsheet file ids must be read before their DOC_SPREADSHEETS rows are deleted,
        // because those rows are the only link to the files.
        var docFileIds = conn.Query<int>(
            "SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id AND ID_DOC_FILE>0",
            new { kord = Kord, id }, tx).ToList();
        // Remove the spreadsheet attachment rows first, then the shared file rows they pointed at.
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id", new { kord = Kord, id }, tx);
        // Dapper expands the list into an IN clause; the guard avoids running it with an empty
        // list.
        if (docFileIds.Count > 0)
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @ids", new { ids = docFileIds }, tx);
        // Files go first because the subquery finds them through the DOC_ALTRI_FILE rows deleted
        // on the next step.
        conn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN (
                         SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE
                         WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@id AND ID_DOC_FILE>0)",
            new { kord = Kord, id }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@id",
            new { kord = Kord, id }, tx);
        conn.Execute("DELETE FROM MAN_DOCUMENTI WHERE ID_TESTATA_OP=@id", key, tx);
        conn.Execute("DELETE FROM DOC_EXTERNAL WHERE KORD_APP=@kord AND ID_ITEM=@id", new { kord = Kord, id }, tx);

        // References first, then the custom-data value tables they point into.
        // Only non-model (IS_MODELLO='N') references are deleted.
        var referenceIds = conn.Query<int>(@"SELECT ER.ID_EVA_REFERENCES FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES=ER.ID_EVA_REFERENCE_TYPES
              WHERE ER.ID_EVENTO=@id AND RTRIM(ISNULL(ER.IS_MODELLO,'N'))='N'
                AND ERT.MODULE_KORD_ID=@kord", new { kord = Kord, id }, tx).ToList();
        // Each non-model reference is removed through the references writer, which also clears its
        // rows in every reference value table.
        foreach (var referenceId in referenceIds)
            _refs.DeleteReference(referenceId, RefValueTables.All, conn, tx);
        // Non-model custom-data values of this work order, limited to fields whose section belongs
        // to module 23, the same value as Kord.
        foreach (var table in CdataValueTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_MODULE_REC_ID=@id AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y' AND ID_CDATA_FLD IN (
            SELECT f.ID_CDATA_FLD FROM CDATA_FIELDS f
              JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC=f.ID_CDATA_SEC WHERE s.KORD_APP=23)", key, tx);
        // The history value tables are cleared before their CDATA_HIST_LIST
        // container. Models are not history, exactly like the value tables above.
        foreach (var table in CdataHistTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_CDATA_HIST_LIST IN (
                SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_LIST
                WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y')", new { kord = Kord, id }, tx);
        // The history container rows are removed after the value rows that point at them.
        conn.Execute(@"DELETE FROM CDATA_HIST_LIST WHERE KORD_APP=@kord AND ID_MODULE_REC_ID=@id
                         AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y'", new { kord = Kord, id }, tx);

        conn.Execute("DELETE FROM MAN_COSTI WHERE ID_TESTATA_OP=@id", key, tx);

        // The custom-data history of the checklist's own questions is keyed on the
        // EVA_DOMANDE_EVENTO row, so it is removed with the checklist itself.
        var checklistHistIds = conn.Query<int>(@"SELECT DISTINCT ID_CDATA_HIST_LIST FROM (
            SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_BOOLEAN_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_COMBO_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_DATE_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_FLOAT_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_INTEGER_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_MEMO_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_MODULE_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
            UNION SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_TEXT_VALUES WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)
        ) H", key, tx).ToList();
        foreach (var table in CdataHistTables)
            conn.Execute($"DELETE FROM {table} WHERE ID_DOMANDE IN (SELECT ID_DOMANDA FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id)", key, tx);
        if (checklistHistIds.Count > 0)
            conn.Execute("DELETE FROM CDATA_HIST_LIST WHERE ID_CDATA_HIST_LIST IN @ids", new { ids = checklistHistIds }, tx);
        // Questions are deleted only after their custom-data history is gone.
        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@id", key, tx);
        conn.Execute("DELETE FROM MAN_INT_MATERIALI_CHKLIST WHERE ID_TESTATA_OP=@id", key, tx);
        // Zero affected rows means the head was already missing. The throw keeps the caller from
        // committing the deletes done above.
        if (conn.Execute("DELETE FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP=@id", key, tx) == 0)
            throw ApiException.NotFound("Intervento non trovato");
    }

    /// <summary>
    /// Validates the input before opening a connection, then checks the cost type, locks the head
    /// and checks the closed state. It then takes a new id, inserts the line and refreshes
    /// COSTO_TOTALE, all in one transaction.
    /// </summary>
    public virtual int AddCost(int interventionId, InterventoCostoInput input, int userId, bool canEditClosed)
    {
        ValidateCost(input);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        ValidateCostType(conn, tx, input);
        // Unlike EnsureNotClosed, the state is always read here, so a missing order is reported
        // even for a session allowed to edit closed orders.
        var locked = LockedStato(conn, tx, interventionId)
            ?? throw ApiException.NotFound("Intervento non trovato");
        InterventoClosedEdit.ThrowIfClosed(locked, canEditClosed);
        var id = Sequences.NextId(conn, tx, "MANN_ID_MAN_COSTO");
        // With no employee given, the line is attributed to the current user's linked employee, or
        // to none.
        var employee = input.DipendenteId ?? conn.QuerySingleOrDefault<int?>(
            "SELECT TOP 1 ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE=@userId", new { userId }, tx);
        conn.Execute(@"INSERT INTO MAN_COSTI (ID_MAN_COSTO,ID_TESTATA_OP,ID_ARTICOLO,ID_MAN_TIPO_COSTO,DATA,DESCR_COSTO,COD_UM,PREZZO,QTA,ID_DIPENDENTE,ID_UTENTE_INS,DATA_INS,ID_UTENTE_ULT_MOD,DATA_ULTIMA_MOD)
            VALUES (@id,@interventionId,@ArticoloId,@TipoCostoId,@date,@Descrizione,@CodUm,@Prezzo,@Quantita,@employee,@userId,GETDATE(),@userId,GETDATE())",
            new { id, interventionId, input.ArticoloId, input.TipoCostoId,
                  date = DbDate(input.Data) ?? DateTime.Today,
                  input.Descrizione, input.CodUm, input.Prezzo, input.Quantita, employee, userId }, tx);
        UpdateCostTotal(conn, tx, interventionId);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Locks the head and then the cost row, validates, and compares the client's version with the
    /// locked row before writing. It returns the new version only when the client sent one.
    /// </summary>
    public virtual string? UpdateCost(int interventionId, int costId, InterventoCostoInput input,
        int userId, string? expectedVersion, bool canEditClosed)
    {
        using var conn = OpenCostConnection();
        using var tx = conn.BeginTransaction();
        // Runs first so the head is locked before the cost row, the same order DeleteCost uses.
        EnsureNotClosed(conn, tx, interventionId, canEditClosed);
        var (subject, deleted) = CostWording(costId);
        var existing = RequireOwnedCost(conn, tx, interventionId, costId, expectedVersion, deleted);
        ValidateCost(input);
        CheckCostType(conn, tx, input);
        RowVersion.Ensure(expectedVersion, existing, CostVersionColumns, subject, deleted);
        if (WriteCost(conn, tx, interventionId, costId, input, userId) == 0)
            throw ApiException.NotFound("Costo non trovato");
        RecomputeCostTotal(conn, tx, interventionId);
        // The row is re-read after the UPDATE, so the returned token reflects the values actually
        // stored.
        var version = expectedVersion is null ? null : RowVersion.Of(LoadCostForWrite(conn, tx, costId), CostVersionColumns);
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Same lock, ownership and version checks as UpdateCost, followed by the delete and the total
    /// refresh.
    /// </summary>
    public virtual void DeleteCost(int interventionId, int costId, string? expectedVersion, bool canEditClosed)
    {
        using var conn = OpenCostConnection();
        using var tx = conn.BeginTransaction();
        EnsureNotClosed(conn, tx, interventionId, canEditClosed);
        var (subject, deleted) = CostWording(costId);
        var existing = RequireOwnedCost(conn, tx, interventionId, costId, expectedVersion, deleted);
        RowVersion.Ensure(expectedVersion, existing, CostVersionColumns, subject, deleted);
        if (RemoveCost(conn, tx, interventionId, costId) == 0)
            throw ApiException.NotFound("Costo non trovato");
        RecomputeCostTotal(conn, tx, interventionId);
        tx.Commit();
    }

    /// <summary>The wording used for this cost in version conflicts.</summary>
    private static (string Subject, string Deleted) CostWording(int costId) =>
        RowVersion.Wording($"Il costo N.ro {costId}", 'o');

    /// <summary>
    /// The preemption check: the row is judged by whether it still belongs to this
    /// intervention, not by whether it still exists. A cost from another
    /// intervention reads as not found.
    /// </summary>
    private IDictionary<string, object?> RequireOwnedCost(IDbConnection conn, IDbTransaction? tx,
        int interventionId, int costId, string? expectedVersion, string deleted) =>
        RowVersion.EnsureOwned(expectedVersion, LoadCostForWrite(conn, tx, costId),
            r => Cols.IntOr(r, "ID_TESTATA_OP", 0) == interventionId, "Costo non trovato", deleted);

    /// <summary>
    /// Overridable hook that returns an already opened connection for the cost methods.
    /// </summary>
    protected virtual IDbConnection OpenCostConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// UPDLOCK, ROWLOCK holds the cost row until the transaction ends. A missing cost gives null,
    /// which Row passes through.
    /// </summary>
    protected virtual IDictionary<string, object?>? LoadCostForWrite(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int costId) =>
        Row(conn.QueryFirstOrDefault(CostLoadForWriteSql, new { costId }, tx));

    protected virtual void CheckCostType(System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx, InterventoCostoInput input) =>
        ValidateCostType(conn, tx, input);

    /// <summary>
    /// Writes the employee exactly as given, including null; unlike AddCost, it does not fall back
    /// to the current user's employee.
    /// </summary>
    protected virtual int WriteCost(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        int interventionId, int costId, InterventoCostoInput input, int userId) =>
        conn.Execute(@"UPDATE MAN_COSTI SET ID_ARTICOLO=@ArticoloId,ID_MAN_TIPO_COSTO=@TipoCostoId,DATA=@date,
          DESCR_COSTO=@Descrizione,COD_UM=@CodUm,PREZZO=@Prezzo,QTA=@Quantita,ID_DIPENDENTE=@DipendenteId,
          ID_UTENTE_ULT_MOD=@userId,DATA_ULTIMA_MOD=GETDATE() WHERE ID_TESTATA_OP=@interventionId AND ID_MAN_COSTO=@costId",
            new { interventionId, costId, input.ArticoloId, input.TipoCostoId,
                  date = DbDate(input.Data) ?? DateTime.Today,
                  input.Descrizione, input.CodUm, input.Prezzo, input.Quantita, input.DipendenteId, userId }, tx);

    protected virtual int RemoveCost(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        int interventionId, int costId) =>
        conn.Execute("DELETE FROM MAN_COSTI WHERE ID_TESTATA_OP=@interventionId AND ID_MAN_COSTO=@costId",
            new { interventionId, costId }, tx);

    protected virtual void RecomputeCostTotal(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        int interventionId) =>
        UpdateCostTotal(conn, tx, interventionId);

    /// <summary>
    /// Lines are ordered by date and then id. Each line's total is quantity × price, computed in
    /// CostFromRow.
    /// </summary>
    private static IReadOnlyList<InterventoCosto> Costs(IDbConnection conn, int id) =>
        conn.Query(@"SELECT MC.*,AA.COD_ARTICOLO,AA.DESCR_ARTICOLO,MTC.DESCR_TIPO_COSTO,V.DESCR_DIPENDENTE,
          RTRIM(UI.DESCR_UTENTE) AS DESCR_UTENTE_INS,RTRIM(UM.DESCR_UTENTE) AS DESCR_UTENTE_ULT_MOD
        FROM MAN_COSTI MC LEFT JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO=MC.ID_ARTICOLO
        LEFT JOIN MAN_TIPI_COSTO MTC ON MTC.ID_MAN_TIPO_COSTO=MC.ID_MAN_TIPO_COSTO
        LEFT JOIN V_UTENTI_DIPENDENTI V ON V.ID_DIPENDENTE=MC.ID_DIPENDENTE
        LEFT JOIN NGT_UTENTI UI ON UI.ID_UTENTE=MC.ID_UTENTE_INS LEFT JOIN NGT_UTENTI UM ON UM.ID_UTENTE=MC.ID_UTENTE_ULT_MOD
        WHERE MC.ID_TESTATA_OP=@id ORDER BY MC.DATA,MC.ID_MAN_COSTO", new { id }).Select(x => CostFromRow(Row((object)x)!)).ToList();

    /// <summary>One work-order cost row, mapped the way <see cref="Costs"/> loads them.</summary>
    internal static InterventoCosto CostFromRow(IDictionary<string, object?> r) => new(
        Int(r, "ID_MAN_COSTO"), NInt(r, "ID_ARTICOLO"), NInt(r, "ID_MAN_TIPO_COSTO"), Iso(Value(r, "DATA")),
        Str(r, "COD_ARTICOLO"), Str(r, "DESCR_ARTICOLO"), Str(r, "DESCR_TIPO_COSTO"), Str(r, "COD_UM"), Dec(r, "QTA"),
        Dec(r, "PREZZO"), Dec(r, "QTA") * Dec(r, "PREZZO"), NInt(r, "ID_DIPENDENTE"),
        Str(r, "DESCR_DIPENDENTE"), Str(r, "DESCR_COSTO"))
    {
        // Built from the same column list as CostLoadForWriteSql, so the token shown to the client
        // and the one checked in UpdateCost/DeleteCost cover the same columns.
        Version = Syrilio.Common.RowVersion.Of(r, CostVersionColumns),
        InseritoDa = Str(r, "DESCR_UTENTE_INS"),
        DataIns = Cols.Dt(r, "DATA_INS"),
        ModificatoDa = Str(r, "DESCR_UTENTE_ULT_MOD"),
        DataUltimaMod = Cols.Dt(r, "DATA_ULTIMA_MOD")
    };

    /// <summary>
    /// The cost columns that make up a cost version token; editing any of them changes the token.
    /// </summary>
    public static readonly IReadOnlyList<string> CostVersionColumns = new[]
    {
        "ID_ARTICOLO", "ID_MAN_TIPO_COSTO", "DATA", "DESCR_COSTO", "COD_UM", "PREZZO", "QTA", "ID_DIPENDENTE"
    };

    /// <summary>
    /// The locked read selects the owning order id plus exactly the version columns, so
    /// RowVersion.Ensure and the ownership check both work from one row.
    /// </summary>
    private static readonly string CostLoadForWriteSql = "SELECT ID_TESTATA_OP, " + string.Join(", ", CostVersionColumns)
        + " FROM MAN_COSTI WITH (UPDLOCK, ROWLOCK) WHERE ID_MAN_COSTO=@costId";

    public virtual IReadOnlyList<InterventoChecklistRow> ChecklistRows(int id)
    {
        using var db = _db.Create();
        return WithCdataValues(db, Checklist(db, id));
    }

    /// <summary>
    /// The custom-data answers of the rows that carry a data field fill in their own
    /// <see cref="InterventoChecklistRow.CdataValore"/>.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistRow> WithCdataValues(IDbConnection conn,
        IReadOnlyList<InterventoChecklistRow> rows)
    {
        // Only rows with both a field id and a field type are looked up; all others keep the value
        // they already have.
        var values = InterventoChecklistCdata.ReadValues(conn, null, rows
            .Where(r => r is { CdataFieldId: not null, CdataTipo: not null })
            .Select(r => (r.Id, r.CdataFieldId!.Value, r.CdataTipo!.Value)).ToList());
        // Rows with no stored value are returned unchanged.
        return rows.Select(r => values.TryGetValue(r.Id, out var value) ? r with { CdataValore = value } : r).ToList();
    }

    /// <summary>
    /// The checklist rows of an existing work order, with the custom-data field
    /// name and type of each row.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistRow> Checklist(IDbConnection conn, int id, IDbTransaction? tx = null) =>
        conn.Query(@"SELECT D.ID_DOMANDA,D.NRO_RIGA,D.RIFERIMENTI,D.DESCR_DOMANDA,D.ID_MAN_RESULTS_TYPE,D.NOTE,
            D.ID_CDATA_FLD,D.MANDATORY,F.CDATA_NAME,F.CDATA_TYPE
            FROM EVA_DOMANDE_EVENTO D LEFT JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=D.ID_CDATA_FLD
            WHERE D.ID_TESTATA_OP=@id ORDER BY D.NRO_RIGA,D.ID_DOMANDA", new { id }, tx).Select(x => Row((object)x)!).Select(d => new InterventoChecklistRow(
            Int(d, "ID_DOMANDA"), Int(d, "NRO_RIGA"), Str(d, "RIFERIMENTI"), Str(d, "DESCR_DOMANDA"),
            NInt(d, "ID_MAN_RESULTS_TYPE"), Str(d, "NOTE"), NInt(d, "ID_CDATA_FLD"),
            Str(d, "CDATA_NAME"), Str(d, "MANDATORY") == "Y",
            RowVersionToken.Of(d, ChecklistTokenColumns),
            CdataTipo: NInt(d, "CDATA_TYPE"))).ToList();

    /// <summary>
    /// The checklist template of the work order's program, mapped to negative ids
    /// (same trick as <see cref="DraftMaterials"/>): on save they are inserted as
    /// new EVA_DOMANDE_EVENTO rows.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistRow> DraftChecklist(IDbConnection conn, int cespiteId, int programId, IDbTransaction? tx = null) =>
        conn.Query<InterventoChecklistRow>(@"SELECT -ID_DOMANDA Id,NRO_RIGA NroRiga,RIFERIMENTI Riferimenti,
            DESCR_DOMANDA Descrizione,CAST(NULL AS int) ResultTypeId,CAST(NULL AS nvarchar(max)) Note,
            D.ID_CDATA_FLD CdataFieldId,F.CDATA_NAME CdataDescrizione,
            CASE WHEN D.MANDATORY='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Mandatory,
            CAST(NULL AS nvarchar(64)) Version,CAST(NULL AS nvarchar(max)) CdataValore,CAST(0 AS bit) CdataValoreChanged,
            CAST(NULL AS nvarchar(max)) CdataValorePrior,F.CDATA_TYPE CdataTipo
            FROM EVA_TEMPL_DOMANDE_EVENTO D LEFT JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=D.ID_CDATA_FLD
            WHERE D.ID_CESPITE=@cespiteId AND D.ID_PROG_OPERAZIONE=@programId ORDER BY D.NRO_RIGA,D.ID_DOMANDA",
            new { cespiteId, programId }, tx).ToList();

    /// <summary>
    /// The ATTIVO condition on the left-joined link sits in WHERE, so only result types linked to
    /// this asset type and active there are returned.
    /// </summary>
    private static IReadOnlyList<InterventoChecklistResult> ChecklistResults(IDbConnection conn, int typeId) =>
        conn.Query<InterventoChecklistResult>(@"SELECT R.ID_MAN_RESULTS_TYPE Id,R.DESCR_MAN_RESULTS_TYPE Descr,
            CASE WHEN R.OSSERVAZIONI='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Osservazioni
            FROM MAN_RESULTS_TYPE R LEFT JOIN MAN_RESULTS_TYPE_CESTYPE C
              ON C.ID_MAN_RESULTS_TYPE=R.ID_MAN_RESULTS_TYPE AND C.ID_TIPI_INFRSTR=@typeId
            WHERE C.ATTIVO='Y' ORDER BY R.SEQUENZA,R.DESCR_MAN_RESULTS_TYPE", new { typeId }).ToList();

    /// <summary>
    /// Column list shared by the stored and draft material queries; only the PresaVisione
    /// expression differs. IDKORD values without a label are shown as their number.
    /// </summary>
    private static string MaterialColumns(string presaVisione) => $@"
            CASE WHEN M.ATTIVO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Attivo,
            M.IDKORD KordApp,M.IDMODULE ModuleId,
            CASE WHEN M.OBBLIGATORIO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Obbligatorio,
            M.NOTE Note,{presaVisione} PresaVisione,
            CASE M.IDKORD WHEN 22 THEN 'Altre anagrafiche' WHEN 4 THEN 'Articoli' WHEN 12 THEN 'Documenti' ELSE CAST(M.IDKORD AS varchar(12)) END Modulo,
            {MaterialiChecklistRules.DescrizioneSql("M")} Descrizione";

    /// <summary>
    /// The row id is the order's own checklist row id, or the template id when that column is null.
    /// SaveMaterialChecklistCore keys rows the same way when not in template mode.
    /// </summary>
    private static IReadOnlyList<InterventoMaterialRow> Materials(IDbConnection conn, int id) =>
        conn.Query<InterventoMaterialRow>(@"SELECT ISNULL(I.ID_INT_CHKLIST,I.ID_PRG_CHKLIST) Id,
            " + MaterialColumns("CASE WHEN I.PRESA_VISIONE='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END") + @"
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            WHERE I.ID_TESTATA_OP=@id ORDER BY I.ID_PRG_CHKLIST", new { id }).ToList();

    /// <summary>
    /// Draft rows carry the template id and start unacknowledged; only active template rows are
    /// offered.
    /// </summary>
    private static IReadOnlyList<InterventoMaterialRow> DraftMaterials(IDbConnection conn, int cespiteId, int programId) =>
        conn.Query<InterventoMaterialRow>(@"SELECT M.ID_PRG_CHKLIST Id," + MaterialColumns("CAST(0 AS bit)") + @"
            FROM MAN_PRG_MATERIALI_CHKLIST M WHERE M.ID_CESPITE=@cespiteId AND M.ID_PROG_OPERAZIONE=@programId AND M.ATTIVO='Y'
            ORDER BY M.ID_PRG_CHKLIST", new { cespiteId, programId }).ToList();

    /// <summary>
    /// Status codes: 1 with no rows, 3 with none answered, 2 with all answered, 4 when at most half
    /// are answered, 5 when more than half. For example, 2 of 4 (50%) gives 4, 3 of 4 gives 5, and
    /// 1 of 3 gives 4.
    /// </summary>
    private static int ChecklistStatus(IReadOnlyList<InterventoChecklistRow> rows)
    {
        if (rows.Count == 0) return 1;
        var answered = rows.Count(x => x.ResultTypeId is > 0);
        if (answered == 0) return 3;
        if (answered == rows.Count) return 2;
        return answered * 100d / rows.Count <= 50 ? 4 : 5;
    }

    /// <summary>
    /// Same code scheme as ChecklistStatus, counting acknowledged rows instead of answered ones.
    /// </summary>
    private static int MaterialChecklistStatus(IReadOnlyList<InterventoMaterialRow> rows)
    {
        if (rows.Count == 0) return 1;
        var seen = rows.Count(x => x.PresaVisione);
        if (seen == 0) return 3;
        if (seen == rows.Count) return 2;
        return seen * 100d / rows.Count <= 50 ? 4 : 5;
    }

    /// <summary>
    /// Saves checklist edits on an open or privileged order. Incomplete answers are allowed, and
    /// rows are matched non-strictly, so a changed version is handled per row by the reconcile plan
    /// rather than failing the whole save.
    /// </summary>
    public virtual void SaveChecklist(int interventionId, InterventoChecklistSaveInput input, bool canEditClosed, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // UPDLOCK on the head makes a concurrent close of the same order wait until this save
        // commits.
        var current = conn.QuerySingleOrDefault<(int CespiteId, string? Stato)>(
            "SELECT ID_CESPITE CespiteId,STATO Stato FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@interventionId",
            new { interventionId }, tx);
        if (current.CespiteId <= 0) throw ApiException.NotFound("Intervento non trovato");
        InterventoClosedEdit.ThrowIfClosed(current.Stato, canEditClosed);
        if (current.Stato == "T")
            throw ApiException.Validation("checklist",
                "La checklist di un intervento Tag Application è in sola lettura");
        ReconcileChecklist(conn, tx, interventionId, current.CespiteId, input.Rows,
            input.Known ?? Array.Empty<KnownRow>(),
            requireComplete: false, strict: false, userId, EditableCdata);
        tx.Commit();
    }

    /// <summary>
    /// Collects every row error and throws them together. The note rule needs one query per
    /// answered row, checking whether that result type demands observations.
    /// </summary>
    private static void ValidateChecklistRows(IDbConnection conn, IDbTransaction? tx,
        IReadOnlyList<InterventoChecklistRow> rows, bool requireComplete)
    {
        var errors = new List<(string Campo, string Errore)>();
        if (requireComplete && rows.Any(r => r.ResultTypeId is not > 0))
            errors.Add(("checklist", "La checklist ha delle righe senza esito"));
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (string.IsNullOrWhiteSpace(r.Descrizione))
                errors.Add(("checklist", $"Riga {i + 1}: la descrizione è obbligatoria"));
            if (r.ResultTypeId is int result)
            {
                if (string.IsNullOrWhiteSpace(r.Note) &&
                    conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_RESULTS_TYPE WHERE ID_MAN_RESULTS_TYPE=@resultId AND OSSERVAZIONI='Y'",
                        new { resultId = result }, tx) > 0)
                    errors.Add(("checklist", $"Riga {i + 1}: l'esito selezionato richiede una nota / osservazione"));
            }
        }
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Reconciles the checklist table against the rows the client sends.
    /// Existing rows stay stable (DELETE per removed id, UPDATE per changed
    /// one, INSERT only new ones). A non-positive id is inserted as new.
    /// </summary>
    private static int ReconcileChecklist(IDbConnection conn, IDbTransaction? tx, int interventionId, int cespiteId,
        IReadOnlyList<InterventoChecklistRow> rows, IReadOnlyList<KnownRow> known, bool requireComplete, bool strict,
        int userId, Func<int, IReadOnlySet<int>> editableCdataOf)
    {
        // Validation runs before any lock or write, so invalid input leaves the table untouched.
        ValidateChecklistRows(conn, tx, rows, requireComplete);

        // Read inside the same serialized transaction as every write below.
        conn.Execute("SELECT 1 FROM MAN_TESTATA_OPERAZIONI WITH (UPDLOCK) WHERE ID_TESTATA_OP=@interventionId", new { interventionId }, tx);
        var stored = Checklist(conn, interventionId, tx).ToDictionary(r => r.Id);
        var storedVersions = stored.ToDictionary(kv => kv.Key,
            kv => new VersionedRow(kv.Key, kv.Value.Version, IsOpen: true, NroRiga: kv.Value.NroRiga));

        // A row changed, or deleted and re-created, under the same id since the
        // client loaded it is a conflict even though the id still exists.
        if (strict && !SameAsLoaded(storedVersions, known))
            throw new ApiException(HttpStatusCode.Conflict, ChecklistChangedCode, ChecklistChangedMessage);
        // The plan splits the posted ids into rows to delete and rows needing a full UPDATE, using
        // the client's known versions and the stored versions.
        var plan = KnownRowsReconcile.Plan(rows.Select(r => r.Id), known, storedVersions, ChecklistConflict);

        // The custom-data changes are prepared from the rows as stored before any delete below.
        var cdata = PrepareCdata(conn, tx, cespiteId, rows, stored, editableCdataOf);
        foreach (var staleId in plan.Deletes)
            conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@id",
                new { interventionId, id = staleId }, tx);

        // Holds the final database id for each posted row. A new row's generated id replaces its
        // non-positive one, so a change's 1-based position can be mapped back to its row.
        var ids = new int[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var n = i + 1;
            ids[i] = r.Id;
            if (r.Id <= 0)
            {
                ids[i] = InsertChecklistRow(conn, tx, interventionId, cespiteId, n, r);
                continue;
            }
            if (plan.FullUpdates.Contains(r.Id))
            {
                // A present row always answers one, so zero affected rows is a conflict.
                if (conn.Execute(@"UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA=@n,RIFERIMENTI=@Riferimenti,DESCR_DOMANDA=@Descrizione,
                        ID_MAN_RESULTS_TYPE=@ResultTypeId,NOTE=@Note,ID_CDATA_FLD=@CdataFieldId,MANDATORY=@mandatory
                        WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@Id",
                        new { r.Id, interventionId, n, r.Riferimenti, r.Descrizione, r.ResultTypeId, r.Note, r.CdataFieldId,
                              mandatory = r.Mandatory ? "Y" : "N" }, tx) == 0)
                    throw ApiException.Conflict(ChecklistConflict.Modified);
            }
            else
            {
                // An unchanged row is only renumbered, and only when its number actually differs.
                conn.Execute("UPDATE EVA_DOMANDE_EVENTO SET NRO_RIGA=@n WHERE ID_TESTATA_OP=@interventionId AND ID_DOMANDA=@Id AND ISNULL(NRO_RIGA,-1)<>@n",
                    new { r.Id, interventionId, n }, tx);
            }
        }

        // A deleted row leaves a hole in the numbering; close it.
        PositionRenumber.Run(conn, tx, "EVA_DOMANDE_EVENTO", "NRO_RIGA", "ID_DOMANDA",
            "ID_TESTATA_OP=@interventionId", new { interventionId });

        // Riga is the 1-based position set in PrepareCdata, so Riga 3 takes ids[2].
        cdata.Apply(conn, tx, cespiteId, userId, change => ids[change.Riga - 1]);
        // The status is computed from the rows as re-read after all writes, not from the posted
        // rows.
        var status = ChecklistStatus(Checklist(conn, interventionId, tx));
        conn.Execute("UPDATE MAN_TESTATA_OPERAZIONI SET STATO_CKL=@status WHERE ID_TESTATA_OP=@interventionId",
            new { interventionId, status }, tx);
        return status;
    }

    /// <summary>
    /// True when <paramref name="current"/> holds every row the client loaded and nothing
    /// else: the same ids, each at the exact version the client read.
    /// </summary>
    internal static bool SameAsLoaded(IReadOnlyDictionary<int, VersionedRow> current,
        IReadOnlyList<KnownRow> known)
    {
        var loaded = new Dictionary<int, string>();
        foreach (var row in known) loaded.TryAdd(row.Id, row.Version);
        return loaded.Count == current.Count
            && current.All(kv => loaded.TryGetValue(kv.Key, out var version) && version == kv.Value.Version);
    }

    /// <summary>
    /// Close-time path for a work order whose checklist was just inserted from
    /// <see cref="DraftChecklist"/> — every row is new, so there's nothing to
    /// reconcile, but the custom-data answers still have to be persisted.
    /// </summary>
    private static int ReplaceChecklist(IDbConnection conn, IDbTransaction? tx, int interventionId, int cespiteId, IReadOnlyList<InterventoChecklistRow> rows,
        bool requireComplete, int userId, Func<int, IReadOnlySet<int>> editableCdataOf)
    {
        ValidateChecklistRows(conn, tx, rows, requireComplete);
        // With stored set to null, no row is marked processed in PrepareCdata, so rows without a
        // data field are skipped.
        var cdata = PrepareCdata(conn, tx, cespiteId, rows, stored: null, editableCdataOf);

        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_TESTATA_OP=@interventionId", new { interventionId }, tx);
        var ids = new int[rows.Count];
        for (var i = 0; i < rows.Count; i++)
            ids[i] = InsertChecklistRow(conn, tx, interventionId, cespiteId, i + 1, rows[i]);
        cdata.Apply(conn, tx, cespiteId, userId, change => ids[change.Riga - 1]);

        var status = ChecklistStatus(rows);
        conn.Execute("UPDATE MAN_TESTATA_OPERAZIONI SET STATO_CKL=@status WHERE ID_TESTATA_OP=@interventionId",
            new { interventionId, status }, tx);
        return status;
    }

    /// <summary>
    /// Version token columns of a checklist row: the columns the user is told about
    /// when a person elsewhere has changed the row.
    /// </summary>
    internal static readonly IReadOnlyList<string> ChecklistTokenColumns = new string[]
    {
        "RIFERIMENTI", "DESCR_DOMANDA", "ID_MAN_RESULTS_TYPE", "NOTE", "ID_CDATA_FLD", "MANDATORY"
    };

    /// <summary>
    /// The first message is used when a row was deleted elsewhere, the second when it was modified.
    /// </summary>
    internal static readonly Syrilio.Common.ReconcileConflictMessages ChecklistConflict = new(
        "Una riga della check list è stata eliminata da un altro utente: ricarica la check list.",
        "La check list è stata modificata da un altro utente: ricarica la check list.");

    private static int InsertChecklistRow(IDbConnection conn, IDbTransaction? tx, int interventionId, int cespiteId, int n, InterventoChecklistRow row)
    {
        // The id comes from the EVAN_ID_DOMANDA_EVENTO sequence inside the caller's transaction
        // and is returned so custom-data answers can attach to it.
        var generatedId = Sequences.NextId(conn, tx, "EVAN_ID_DOMANDA_EVENTO");
        conn.Execute(@"INSERT INTO EVA_DOMANDE_EVENTO (ID_DOMANDA,ID_TESTATA_OP,ID_CESPITE,NRO_RIGA,RIFERIMENTI,DESCR_DOMANDA,ID_MAN_RESULTS_TYPE,NOTE,ID_CDATA_FLD,MANDATORY)
            VALUES (@id,@interventionId,@cespiteId,@n,@Riferimenti,@Descrizione,@ResultTypeId,@Note,@CdataFieldId,@mandatory)",
            new { id = generatedId, interventionId, cespiteId, n, row.Riferimenti, row.Descrizione, row.ResultTypeId, row.Note,
                  row.CdataFieldId, mandatory = row.Mandatory ? "Y" : "N" }, tx);
        return generatedId;
    }

    /// <summary>
    /// Collects only rows whose custom-data value the client marked as changed. The field id is
    /// taken from the stored row when there is one, otherwise from the posted row. processed is
    /// true only for a positive id missing from stored; with stored null it is always false.
    /// </summary>
    private static InterventoChecklistCdata.Plan PrepareCdata(IDbConnection conn, IDbTransaction? tx, int cespiteId,
        IReadOnlyList<InterventoChecklistRow> rows, IReadOnlyDictionary<int, InterventoChecklistRow>? stored, Func<int, IReadOnlySet<int>> editableCdataOf)
    {
        var changes = new List<InterventoChecklistCdataRules.Change>();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (!r.CdataValoreChanged) continue;
            InterventoChecklistRow? existing = null;
            var processed = r.Id > 0 && stored is not null && !stored.TryGetValue(r.Id, out existing);
            var fieldId = existing?.CdataFieldId ?? r.CdataFieldId;
            // A row without a data field has nothing to attach a custom-data row to.
            if (fieldId is null && !processed) continue;
            changes.Add(new(i + 1, fieldId ?? 0, r.Mandatory, r.CdataValore, r.CdataValorePrior, processed));
        }
        // Permissions are fetched through a callback, so Prepare decides whether it needs them at
        // all.
        return InterventoChecklistCdata.Prepare(conn, tx, cespiteId, changes, () => editableCdataOf(cespiteId));
    }

    /// <summary>
    /// Marks each supplied material row as acknowledged or not, after checking that every supplied
    /// id belongs to the order and every mandatory item is supplied and acknowledged.
    /// </summary>
    private static void SaveMaterialChecklistCore(IDbConnection conn, IDbTransaction? tx, int interventionId,
        IReadOnlyList<InterventoMaterialCloseRow> rows, bool byTemplate = false)
    {
        // In template mode the key is the template id, matching the ids DraftMaterials handed out.
        // Otherwise it is the order's row id with the template id as fallback, as in Materials.
        // ToDictionary throws if two stored rows share a key.
        var known = conn.Query<(int Id, int? RowId, bool Obbligatorio)>(@"SELECT
                " + (byTemplate ? "I.ID_PRG_CHKLIST" : "ISNULL(I.ID_INT_CHKLIST,I.ID_PRG_CHKLIST)") + @" Id, I.ID_INT_CHKLIST RowId,
                CASE WHEN M.OBBLIGATORIO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Obbligatorio
            FROM MAN_INT_MATERIALI_CHKLIST I JOIN MAN_PRG_MATERIALI_CHKLIST M ON M.ID_PRG_CHKLIST=I.ID_PRG_CHKLIST
            WHERE I.ID_TESTATA_OP=@interventionId", new { interventionId }, tx).ToDictionary(x => x.Id);
        if (rows.Any(row => !known.ContainsKey(row.Id)))
            throw ApiException.Validation("materialChecklist", "La checklist materiali contiene elementi non validi");
        // Two supplied rows with the same id make ToDictionary throw an ArgumentException.
        var supplied = rows.ToDictionary(x => x.Id);
        // A mandatory item the client left out counts as not acknowledged.
        if (known.Any(pair => pair.Value.Obbligatorio && (!supplied.TryGetValue(pair.Key, out var row) || !row.PresaVisione)))
            throw ApiException.Validation("materialChecklist",
                "È necessario prendere visione degli elementi obbligatori nella checklist materiali prima di chiudere l'intervento.");
        foreach (var row in rows)
            conn.Execute(@"UPDATE MAN_INT_MATERIALI_CHKLIST SET PRESA_VISIONE=@seen WHERE ID_TESTATA_OP=@interventionId
                AND ((@rowId IS NOT NULL AND ID_INT_CHKLIST=@rowId) OR (@rowId IS NULL AND ID_INT_CHKLIST IS NULL AND ID_PRG_CHKLIST=@templateId))",
                new { interventionId, rowId = known[row.Id].RowId, templateId = row.Id, seen = row.PresaVisione ? "Y" : "N" }, tx);
    }

    /// <summary>
    /// Returns the program's stored id with no function when the column is empty or the function
    /// flag is off. Otherwise it lists the function members, takes the function name from the first
    /// member, and lets FromFunction decide between a direct pick and a deferred choice added to
    /// choices.
    /// </summary>
    private static (int? PersonId, string? Function) ProgramActor(IDbConnection conn,
        IDictionary<string, object?> program, string idColumn, string isFunctionColumn, string membersSql,
        string field, string title, List<InterventoFunctionChoice> choices)
    {
        var id = NInt(program, idColumn);
        if (id is null || !program.IsY(isFunctionColumn)) return (id, null);
        var members = conn.Query(membersSql, new { functionId = id.Value }).Select(x => Row((object)x)!).ToList();
        var options = members.Select(r => new InterventoOption(Int(r, "ID"), Str(r, "DESCR"))).ToList();
        var function = members.Count > 0 ? Str(members[0], "DESCR_FUNZIONE") : null;
        // A single-member (or empty) function needs no choice; otherwise defer the choice to the user.
        var pick = InterventoDraftRules.FromFunction(options);
        if (pick.MustChoose)
            choices.Add(new InterventoFunctionChoice(field, title, function, options));
        return (pick.Selected?.Id, function);
    }

    /// <summary>
    /// Null for a null id or when no employee row matches.
    /// </summary>
    private static string? EmployeeName(IDbConnection conn, int? employeeId) => employeeId is null ? null :
        conn.QueryFirstOrDefault<string>("SELECT DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_DIPENDENTE=@id", new { id = employeeId.Value });

    /// <summary>
    /// Fills the form's option lists. The O helper maps any query returning ID and DESCR columns to
    /// options.
    /// </summary>
    private static void FillLookups(IDbConnection conn, InterventoDetail detail, int typeId, int selectedType, bool extraordinary)
    {
        List<InterventoOption> O(string sql, object? p = null) => conn.Query(sql, p).Select(x => Row((object)x)!)
            .Select(r => new InterventoOption(Int(r, "ID"), Str(r, "DESCR"))).ToList();
        // The types offered are the active ones of the matching kind, plus the
        // type the work order already holds, so an edit form never drops it.
        detail.TipiOperazione = O(
            "SELECT ID_TIPO_OPERAZIONE ID,DESCR_TIPO_OPERAZIONE DESCR FROM MAN_TIPI_OPERAZIONI WHERE (ID_TIPO_CESPITE=@typeId AND ATTIVO='Y' AND PROGRAMMATA=@programmed) OR ID_TIPO_OPERAZIONE=@selectedType ORDER BY SEQUENZA,DESCR_TIPO_OPERAZIONE",
            new { typeId, programmed = extraordinary ? "N" : "Y", selectedType });
        detail.Responsabili = O("SELECT ID_UTENTE ID,DESCR_UTENTE DESCR FROM NGT_UTENTI WHERE ATTIVO='Y' ORDER BY DESCR_UTENTE");
        // Only the supplier already on the form is loaded, shown as code - name when a code
        // exists. The full list comes from FindFornitori.
        detail.Fornitori = detail.Form.FornitoreId is int supplierId
            ? O(@"SELECT ID_CONTO ID,
                         CASE WHEN ISNULL(COD_CONTO, '') <> '' THEN COD_CONTO + ' - ' + RAGIONE_SOCIALE
                              ELSE RAGIONE_SOCIALE END DESCR
                    FROM GCF_ANAGRAFICA WHERE ID_CONTO=@supplierId", new { supplierId })
            : new();
        detail.Attuazioni = O("SELECT ID_TIPO_ATTUAZIONE ID,DESCR_TIPO_ATTUAZIONE DESCR FROM MAN_TIPI_ATTUAZIONE_OP ORDER BY SEQUENZA,DESCR_TIPO_ATTUAZIONE");
        // Outcomes are limited to those defined for the asset's type.
        detail.Esiti = O("SELECT ID_TIPO_ESITO ID,DESCR_TIPO_ESITO DESCR FROM MAN_TIPI_ESITO_OP WHERE ID_TIPO_CESPITE=@typeId ORDER BY SEQUENZA,DESCR_TIPO_ESITO", new { typeId });
        detail.TipiCosto = conn.Query<InterventoCostoTipo>(@"SELECT ID_MAN_TIPO_COSTO Id,DESCR_TIPO_COSTO Descr,
            CASE WHEN ARTICOLO='Y' THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END Articolo,
            ISNULL(COSTO_UNITARIO,0) CostoUnitario,COD_UM CodUm FROM MAN_TIPI_COSTO WHERE ATTIVO='Y' ORDER BY SEQUENZA,DESCR_TIPO_COSTO").ToList();
        detail.Articoli = conn.Query<InterventoArticoloOption>(@"SELECT ID_ARTICOLO Id,COD_ARTICOLO+' '+DESCR_ARTICOLO Descr,
            COD_ARTICOLO Codice,COD_UM_ACQUISTO CodUm,ISNULL(PZZO_ACQUISTO,0) Prezzo
            FROM ART_ANAGRAFICA WHERE STATO='A' ORDER BY COD_ARTICOLO").ToList();
    }

    /// <summary>
    /// Only Draft calls this; Detail already reads SHOW_RIFERIMENTI and SHOW_CUSTOMDATA from its
    /// head query. A type id of 0 or less, or a missing type, leaves the flags as they are.
    /// </summary>
    private static void ApplyTypeConfiguration(IDbConnection conn, InterventoDetail detail, int typeId)
    {
        if (typeId <= 0) return;
        var row = Row(conn.Query("SELECT SHOW_RIFERIMENTI,SHOW_CUSTOMDATA,ID_EVA_REFERENCE_TYPES FROM MAN_TIPI_OPERAZIONI WHERE ID_TIPO_OPERAZIONE=@typeId", new { typeId }).FirstOrDefault());
        if (row is null) return;
        detail.ShowRiferimenti = row.IsY("SHOW_RIFERIMENTI");
        detail.ShowCustomData = row.IsY("SHOW_CUSTOMDATA");
        detail.ReferenceTypeId = NInt(row, "ID_EVA_REFERENCE_TYPES");
    }

    /// <summary>
    /// Never returns null: a missing type yields its id as invariant text.
    /// </summary>
    private static string TypeDescription(IDbConnection conn, IDbTransaction? tx, int typeId) =>
        conn.QuerySingleOrDefault<string>("SELECT DESCR_TIPO_OPERAZIONE FROM MAN_TIPI_OPERAZIONI WHERE ID_TIPO_OPERAZIONE=@typeId", new { typeId }, tx)
        ?? typeId.ToString(CultureInfo.InvariantCulture);

    private readonly record struct TitleRow(int? ProgramId, string? ProgramTitle, string? OwnTitle);

    /// <summary>
    /// A missing work order yields the default tuple, so all three values are null.
    /// </summary>
    private static TitleRow ReadTitleRow(IDbConnection conn, IDbTransaction tx, int id)
    {
        var row = conn.QuerySingleOrDefault<(int? ProgramId, string? ProgramTitle, string? OwnTitle)>(@"SELECT M.ID_PROG_OPERAZIONE, P.DESCR_TITOLO_OPERAZIONE, M.DESCR_TITOLO_OPERAZIONE
              FROM MAN_TESTATA_OPERAZIONI M LEFT JOIN MAN_PRG_OPERAZIONI P ON P.ID_PROG_OPERAZIONE=M.ID_PROG_OPERAZIONE
              WHERE M.ID_TESTATA_OP=@id", new { id }, tx);
        return new TitleRow(row.ProgramId, row.ProgramTitle, row.OwnTitle);
    }

    // Resolves the title the work order would get if saved now: for a program's
    // work order the program-defined title, otherwise the form's own.
    private static string? TitleToValidate(IDbConnection conn, IDbTransaction tx, InterventoForm f, int? id, TitleRow? saved)
    {
        if (id is int saveId)
        {
            var row = saved ?? ReadTitleRow(conn, tx, saveId);
            return row.ProgramId is not null
                ? InterventoDraftRules.EffectiveTitle(row.ProgramTitle, row.OwnTitle)
                : f.Titolo;
        }
        // A new order with a program validates against the program's title; a missing program
        // gives null, which Validate reports as a missing title.
        if (f.ProgrammaId is not int pid) return f.Titolo;
        return conn.QuerySingleOrDefault<string?>(
            "SELECT DESCR_TITOLO_OPERAZIONE FROM MAN_PRG_OPERAZIONI WHERE ID_PROG_OPERAZIONE=@titleProgramId", new { titleProgramId = pid }, tx);
    }

    /// <summary>
    /// Gathers every form error and throws them together. Extraordinary orders also get an executor
    /// notification check, and existing orders get checks on their stored cost lines, checklist
    /// rows and documents.
    /// </summary>
    private static void Validate(IDbConnection conn, IDbTransaction tx, InterventoForm f, string? state, int? id,
        TitleRow? titleRow = null)
    {
        var errors = new List<(string Campo, string Errore)>();
        if (f.CespiteId <= 0) errors.Add(("cespiteId", "Altra anagrafica non valida"));
        if (f.TipoOperazioneId <= 0) errors.Add(("tipoOperazioneId", "Il tipo di operazione deve essere indicato!"));
        if (DbDate(f.Data) is null) errors.Add(("data", "La data dell'operazione deve essere indicata!"));
        // Only a work order in state "R" must name a requester.
        if (state == "R" && f.RichiedenteId is null) errors.Add(("richiedenteId", "Il richiedente dell'operazione deve essere indicato!"));
        if (f.ResponsabileId is null) errors.Add(("responsabileId", "Il responsabile dell'operazione deve essere indicato!"));
        if (f.EsecutoreId is null) errors.Add(("esecutoreId", "L'esecutore dell'operazione deve essere indicato!"));
        if (string.IsNullOrWhiteSpace(TitleToValidate(conn, tx, f, id, titleRow)))
            errors.Add(("titolo", "Il titolo dell'operazione deve essere indicato!"));
        if (DbDate(f.DataPrevista) is DateTime preStart && DbDate(f.DataFinePrevista) is DateTime preEnd
            && preStart > preEnd) errors.Add(("dataFinePrevista", "La data di inizio previsto deve essere minore o uguale della data di fine prevista!"));
        if (DbDate(f.DataInizioEffettivo) is DateTime effStart && DbDate(f.DataEsecuzione) is DateTime exec
            && effStart.Date > exec.Date)
            errors.Add(("dataEsecuzione", "La data di inizio effettiva deve essere minore o uguale della data di esecuzione!"));
        if (TimeValue(f.OraInizio) is double tStart && TimeValue(f.OraFine) is double tEnd && tStart > tEnd)
            errors.Add(("oraFine", "L'ora di fine deve essere maggiore dell'ora di inizio."));
        // Applies only to orders without a program: if the type notifies the executor on close,
        // the executor needs either a linked user or an e-mail address.
        if (f.ProgrammaId is null && f.TipoOperazioneId > 0 && f.EsecutoreId is int executorId)
        {
            var executor = conn.QuerySingleOrDefault<(string? Descrizione, int? UserId, string? Email)>(@"
                SELECT TOP 1 V.DESCR_DIPENDENTE Descrizione,V.ID_UTENTE UserId,P.E_MAIL Email
                FROM V_UTENTI_DIPENDENTI V
                LEFT JOIN PER_ANAGRAFICA P ON P.ID_DIPENDENTE=V.ID_DIPENDENTE
                WHERE V.ID_DIPENDENTE=@executorId", new { executorId }, tx);
            var notifies = conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_TIPI_OPERAZIONI
                WHERE ID_TIPO_OPERAZIONE=@typeId AND NOTIFY_EXE_ONCLOSE='Y'",
                new { typeId = f.TipoOperazioneId }, tx) > 0;
            if (notifies && executor.UserId is null
                && string.IsNullOrWhiteSpace(executor.Email))
                errors.Add(("esecutoreId", "Per questo tipo intervento sono previste delle notifiche in chiusura all'esecutore. L'esecutore "
                    + (executor.Descrizione ?? executorId.ToString(CultureInfo.InvariantCulture))
                    + " è un dipendente a cui non è associato un utente Syrilio oppure il dipendente non ha un indirizzo email, non è possibile inviare le notifiche. E' necessario cambiare l'esecutore oppure è possibile asegnare l'indirizzo email nell'anagrafica personale. Non è possibile salvare"));
        }
        // For a saved order, stored data is checked as well: one aggregate query counts each kind
        // of faulty cost line.
        if (id is int saveId)
        {
            var costErr = Row((object)conn.QuerySingle(@"SELECT
                SUM(CASE WHEN C.DATA IS NULL THEN 1 ELSE 0 END) MissingDate,
                SUM(CASE WHEN (T.ARTICOLO='Y' AND C.ID_ARTICOLO IS NULL)
                              OR (C.ID_MAN_TIPO_COSTO IS NULL AND C.ID_ARTICOLO IS NULL) THEN 1 ELSE 0 END) MissingArticle,
                SUM(CASE WHEN ISNULL(C.QTA,0)<=0 THEN 1 ELSE 0 END) InvalidQuantity,
                SUM(CASE WHEN ISNULL(C.PREZZO,0)<0 THEN 1 ELSE 0 END) InvalidPrice
                FROM MAN_COSTI C LEFT JOIN MAN_TIPI_COSTO T ON T.ID_MAN_TIPO_COSTO=C.ID_MAN_TIPO_COSTO
                WHERE C.ID_TESTATA_OP=@interventionId", new { interventionId = saveId }, tx))!;
            if (Int(costErr, "MISSINGDATE") > 0) errors.Add(("costi", "Alcune righe costi sono senza data."));
            if (Int(costErr, "MISSINGARTICLE") > 0) errors.Add(("costi", "Alcune righe costi sono senza articolo."));
            if (Int(costErr, "INVALIDQUANTITY") > 0) errors.Add(("costi", "Alcune righe costi hanno una quantità errata (deve essere sempre maggiore di zero)."));
            if (Int(costErr, "INVALIDPRICE") > 0) errors.Add(("costi", "Alcune righe costi hanno un prezzo errato."));
            if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM EVA_DOMANDE_EVENTO D
                    WHERE D.ID_TESTATA_OP=@interventionId AND LTRIM(RTRIM(ISNULL(D.DESCR_DOMANDA,'')))=''",
                new { interventionId = saveId }, tx) > 0)
                errors.Add(("checklist", "Alcune righe sono senza descrizione"));
            // Lists the row numbers whose result type requires observations but whose note is
            // blank, so the message can name them.
            var missingNoteRows = conn.Query<int>(@"SELECT D.NRO_RIGA FROM EVA_DOMANDE_EVENTO D
                    JOIN MAN_RESULTS_TYPE R ON R.ID_MAN_RESULTS_TYPE=D.ID_MAN_RESULTS_TYPE
                    WHERE D.ID_TESTATA_OP=@interventionId AND R.OSSERVAZIONI='Y'
                      AND LTRIM(RTRIM(ISNULL(D.NOTE,'')))='' ORDER BY D.NRO_RIGA",
                new { interventionId = saveId }, tx).ToList();
            if (missingNoteRows.Count > 0)
                errors.Add(("checklist", "Le note sono obbligatorie nelle righe: " + string.Join(", ", missingNoteRows)));
            if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_ALTRI_FILE
                    WHERE ID_ORIGINE=@kord AND ID_TESTATA_OP=@interventionId
                      AND LTRIM(RTRIM(ISNULL(DESCRIZIONE,'')))=''", new { kord = Kord, interventionId = saveId }, tx) > 0)
                errors.Add(("documenti", "Per alcuni documenti non è inserita la descrizione."));
        }
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Throws on the first failure, unlike Validate. Zero quantity is rejected, while a price of
    /// zero is allowed.
    /// </summary>
    private static void ValidateCost(InterventoCostoInput x)
    {
        if (DbDate(x.Data) is null) throw ApiException.Validation("data", "Alcune righe costi sono senza data.");
        if (x.ArticoloId is null && x.TipoCostoId is null) throw ApiException.Validation("tipoCostoId", "Indicare un tipo costo o un articolo");
        if (x.Quantita <= 0) throw ApiException.Validation("quantita", "La quantità deve essere maggiore di zero");
        if (x.Prezzo < 0) throw ApiException.Validation("prezzo", "Il prezzo non può essere negativo");
    }

    /// <summary>
    /// Without a cost type nothing is checked here, because ValidateCost already required an
    /// article. With a type, it must be active, and an article is required exactly when the type's
    /// ARTICOLO is 'Y'.
    /// </summary>
    private static void ValidateCostType(IDbConnection conn, IDbTransaction? tx, InterventoCostoInput input)
    {
        if (input.TipoCostoId is not int typeId) return;
        var hasArticle = conn.QuerySingleOrDefault<string?>("SELECT ARTICOLO FROM MAN_TIPI_COSTO WHERE ID_MAN_TIPO_COSTO=@typeId AND ATTIVO='Y'",
            new { typeId }, tx);
        if (hasArticle is null) throw ApiException.Validation("tipoCostoId", "Tipo costo non valido");
        if (hasArticle == "Y" && input.ArticoloId is null)
            throw ApiException.Validation("articoloId", "Indicare l'articolo per il tipo costo selezionato");
        if (hasArticle != "Y" && input.ArticoloId is not null)
            throw ApiException.Validation("articoloId", "Il tipo costo selezionato non prevede un articolo");
    }

    /// <summary>
    /// A program order must match the program's asset and type. An order without a program needs an
    /// asset whose state is below 9 and an active, non-programmed type of that asset's type.
    /// </summary>
    private static void RequireType(IDbConnection c, IDbTransaction tx, InterventoForm f, int? programId)
    {
        if (programId is int p)
        {
            if (c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_PRG_OPERAZIONI WHERE ID_PROG_OPERAZIONE=@p AND ID_CESPITE=@CespiteId AND ID_TIPO_OPERAZIONE=@TipoOperazioneId",
                new { p, f.CespiteId, f.TipoOperazioneId }, tx) == 0)
                throw ApiException.Validation("programmaId", "Programma non valido");
            return;
        }
        if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM CES_ANAGRAFICA WHERE ID_CESPITE=@CespiteId AND ID_STATO_CESPITE<9", f, tx) == 0)
            throw ApiException.Validation("cespiteId", "Non è possibile inserire un intervento per un'anagrafica dismessa");
        if (c.ExecuteScalar<int>(@"SELECT COUNT(*) FROM MAN_TIPI_OPERAZIONI T
                JOIN CES_ANAGRAFICA C ON C.ID_TIPO_CESPITE=T.ID_TIPO_CESPITE
                WHERE C.ID_CESPITE=@CespiteId AND T.ID_TIPO_OPERAZIONE=@TipoOperazioneId
                  AND T.ATTIVO='Y' AND T.PROGRAMMATA='N'", new { f.CespiteId, f.TipoOperazioneId }, tx) == 0)
            throw ApiException.Validation("tipoOperazioneId", "Tipo operazione non valido per l'anagrafica");
    }

    /// <summary>
    /// Sets COSTO_TOTALE to the fixed cost plus the cost-line sum, with nulls counted as 0. Detail
    /// and CloseCore use the same formula.
    /// </summary>
    private static void UpdateCostTotal(IDbConnection c, IDbTransaction? tx, int id) =>
        c.Execute(@"UPDATE MAN_TESTATA_OPERAZIONI SET COSTO_TOTALE=ISNULL(COSTO_FISSO,0)+ISNULL((SELECT SUM(ISNULL(QTA,0)*ISNULL(PREZZO,0)) FROM MAN_COSTI WHERE ID_TESTATA_OP=@id),0) WHERE ID_TESTATA_OP=@id", new { id }, tx);

    /// <summary>
    /// Detail passes "PRG_" because its head query aliases the program columns with that prefix.
    /// Draft reads the program row directly with no prefix.
    /// </summary>
    private static InterventoProgramInfo ProgramInfo(IDictionary<string, object?> row, string prefix = "") => new()
    {
        IsAdvance = row.IsY(prefix + "IS_ADVANCE"),
        LastExecution = Iso(Value(row, prefix + "LAST_DATA_EXEC")),
        ScheduledExecution = Iso(Value(row, prefix + "DATA_SCADENZA")),
        FrequencyTypeId = NInt(row, prefix + "ID_TIPO_FREQUENZA"),
        Frequency = Int(row, prefix + "FREQUENZA"),
        CalculationBase = Int(row, prefix + "DEF_ALGORITHM_INDEX"),
        Repeats = row.IsY(prefix + "RIPETIZIONE"),
        Continuous = row.IsY(prefix + "RIPETIZIONE_CONTINUA"),
        RepeatUntil = Iso(Value(row, prefix + "RIPETI_FINO_A")),
        Suspended = row.IsY(prefix + "SOSPESO"),
        Mode = NInt(row, prefix + "MODE"),
        CalculationMethod = NInt(row, prefix + "CALCULATION_METHOD"),
        UnitCode = Str(row, prefix + "COD_UM"),
        Value = NDec(row, prefix + "VALORE"),
        LastValue = NDec(row, prefix + "LAST_VALUE"),
        AdvancedFrequencyTypeId = NInt(row, prefix + "ID_TIPO_ADV_FREQUENZA"),
        AdvancedFrequency = NInt(row, prefix + "ADV_FREQUENZA"),
        LastDate = Iso(Value(row, prefix + "LAST_DATE"))
    };

    // Next due date of a recurring program once one of its work orders closes:
    // from the execution date (DEF_ALGORITHM_INDEX 0) or from the stored due date.
    internal static DateTime? ProgramNextExecution(IDictionary<string, object?> program, DateTime executionDate)
    {
        // Returns null for an advance program, a non-repeating program, a frequency of 0 or less,
        // or a frequency type outside 1–4.
        if (program.IsY("IS_ADVANCE") || !program.IsY("RIPETIZIONE")) return null;
        var f = Int(program, "FREQUENZA");
        var type = Int(program, "ID_TIPO_FREQUENZA");
        if (f <= 0 || type is < 1 or > 4) return null;
        DateTime? lastDate = Value(program, "DATA_SCADENZA") switch
        {
            DateTime d => d.Date,
            DateTimeOffset d => d.Date,
            _ => null
        };
        // Type 1 adds years, 2 months, 3 weeks and 4 days. AddMonths clamps to the month's end, so
        // the 31st plus one month lands on the last day of a shorter month.
        DateTime Increment(DateTime value, int type, int amount) => type switch
        {
            1 => value.AddYears(amount),
            2 => value.AddMonths(amount),
            3 => value.AddDays(amount * 7),
            _ => value.AddDays(amount)
        };
        // Algorithm index 0 counts from the execution day. Any other index counts from the stored
        // due date and returns null if there is none.
        DateTime? baseDate = Int(program, "DEF_ALGORITHM_INDEX") == 0 ? executionDate.Date : lastDate;
        if (baseDate is null) return null;
        var result = Increment(baseDate.Value, type, f);
        // From the stored due date, roll forward until the result is later than
        // both the execution date and the stored due date.
        if (Int(program, "DEF_ALGORITHM_INDEX") != 0 && lastDate is DateTime last)
        {
            // Example: weekly type, frequency 2, execution five weeks after the due day D. D+2w
            // and D+4w are not later than the execution day, so the result is D+6w. The guard caps
            // the loop at 10000 steps.
            var floor = executionDate.Date > last ? executionDate.Date : last;
            for (var guard = 0; result <= floor && guard++ < 10000; result = Increment(result, type, f)) { }
        }
        return result;
    }

    /// <summary>
    /// Days between the planned end and the execution (today while not executed),
    /// never negative; 0 without a planned end.
    /// </summary>
    private static int DelayDays(object? due, object? done)
    {
        // 0 without a planned end. A done value that is not a DateTime is treated as today. The
        // difference is in whole days, never negative: three days late gives 3, early gives 0.
        if (due is not DateTime d) return 0;
        var reference = done as DateTime? ?? DateTime.Today;
        return Math.Max(0, (reference.Date - d.Date).Days);
    }

    /// <summary>
    /// Converts a Dapper row into a dictionary and passes null through, so callers can test for a
    /// missing row.
    /// </summary>
    private static IDictionary<string, object?>? Row(object? x) =>
        x is null ? null : DapperExtensions.AsDict((IDictionary<string, object?>)x);
    private static object? Value(IDictionary<string, object?> r, string k) => r.TryGetValue(k, out var v) ? v : null;
    private static string? Str(IDictionary<string, object?> r, string k) => Cols.Str(r, k);
    private static int Int(IDictionary<string, object?> r, string k) => Cols.IntOr(r, k, 0);
    private static int? NInt(IDictionary<string, object?> r, string k) => Cols.Integer(r, k);
    private static decimal Dec(IDictionary<string, object?> r, string k) => NDec(r, k) ?? 0;
    private static decimal? NDec(IDictionary<string, object?> r, string k)
    {
        var value = Value(r, k);
        // Null or DBNull gives null; any other value is converted with invariant culture.
        return value is null or DBNull ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Accepts only the ISO day and the two ISO date-time forms, keeping just the day. Any other
    /// format, such as a localized date, gives null, which callers report as a missing date.
    /// </summary>
    private static DateTime? DbDate(string? x) => string.IsNullOrWhiteSpace(x) ? null : DateTime.TryParseExact(x, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v.Date : null;
    /// <summary>
    /// An unparsable or missing HH:mm request time leaves the date at midnight, and a missing date
    /// falls back to today.
    /// </summary>
    private static DateTime RequestDateTime(InterventoForm form)
    {
        var date = DbDate(form.Data) ?? DateTime.Today;
        return TimeSpan.TryParseExact(form.OraRichiesta, "hh\\:mm", CultureInfo.InvariantCulture, out var time)
            ? date.Date.Add(time) : date;
    }
    /// <summary>
    /// Null without an execution date; an unparsable time leaves the date at midnight.
    /// </summary>
    private static DateTime? ExecutionDateTime(InterventoForm form)
    {
        var date = DbDate(form.DataEsecuzione);
        if (date is null) return null;
        return TimeSpan.TryParseExact(form.OraEsecuzione, "hh\\:mm", CultureInfo.InvariantCulture, out var time)
            ? date.Value.Date.Add(time) : date;
    }
    /// <summary>
    /// Handles DateTime and DateTimeOffset values directly, and other values through DbDate, so an
    /// unrecognised string gives null.
    /// </summary>
    private static string? Iso(object? x) => x switch { null or DBNull => null, DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        _ => DbDate(Convert.ToString(x, CultureInfo.InvariantCulture))?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
    private static string Iso(DateTime x) => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only a DateTime yields a time; anything else, including DBNull, gives null.
    /// </summary>
    private static string? DateTimeTime(object? x) => x is DateTime d ? d.ToString("HH:mm", CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// HH:mm as a fraction of a day: 06:00 gives 0.25. Unparsable or null input gives null.
    /// </summary>
    private static double? TimeValue(string? x) => TimeSpan.TryParseExact(x, "hh\\:mm", CultureInfo.InvariantCulture, out var v) ? v.TotalDays : null;
    // ORA_INIZIO/ORA_FINE are stored as a fraction of a 24h day.
    private static string? Time(object? x) => DayFractionTime.Format(x is null or DBNull ? null : Convert.ToDouble(x, CultureInfo.InvariantCulture));
}
