/*
 * Writes event template headers in EVA_TEMPL_TESTATA and the child tables keyed by
 * ID_TEMPLATE_EVENTO. Creation takes ids from the EVAN_ID_TEMPLATE sequence, either in its own
 * transaction or inside a caller's. Updates are optimistic: every column loaded earlier through
 * LoadForMerge is compared with its prior value, so a row changed in the meantime matches nothing
 * and the update returns 0. DeleteCascade and Duplicate each run in one transaction that walks the
 * child tables in dependency order, and both depend on the link checks in BlockReason or the id
 * maps returned by CopyRows.
 */
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento;

/// <summary>
/// Scritture dei modelli di evento (EVA_TEMPL_TESTATA) e delle tabelle figlie.
/// </summary>
public sealed class ModelloWriteRepository : IModelloWriteRepository
{
    /// <summary>
    /// Sequence name shared by ReserveId, both CreateWithNewId overloads and the header copy in
    /// Duplicate, so every new header id comes from the same counter.
    /// </summary>
    public const string Seq = "EVAN_ID_TEMPLATE";

    // "Ha eventi" → modello non cancellabile.
    private const string LinkedEventiSql =
        "SELECT 1 FROM EVA_TESTATA_EVENTO WHERE ID_TEMPLATE_EVENTO = @id";

    // normalizza per QUALSIASI descrizione duplicata (incluso un altro modello).
    public static bool HasDuplicateDescription(System.Data.IDbConnection conn, int id, string? descr)
        => conn.ExecuteScalar<bool>(
            @"
SELECT CAST(CASE WHEN EXISTS (
    SELECT 1 FROM EVA_TEMPL_TESTATA
    WHERE ID_TEMPLATE_EVENTO <> @id
      AND LTRIM(RTRIM(DESCR_TEMPLATE)) COLLATE Latin1_General_CI_AS = @descr
) THEN 1 ELSE 0 END AS bit)", new { id, descr = descr?.Trim() });

    /// <summary>
    /// Each public method opens its own connection from this factory, except the overloads that
    /// take a caller's connection and transaction.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public ModelloWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Returns a snapshot meant to be passed later as the prior argument of Update.
    /// </summary>
    public IDictionary<string, object?> LoadForMerge(int id)
    {
        using var conn = _db.Create();
        // Reads ModelloEditable.Columns plus MergeExtraColumns, the same lists BuildUpdate checks
        // for concurrency, so every column read here can be compared on update.
        return HeaderMergeRow.Read(conn, "EVA_TEMPL_TESTATA", "ID_TEMPLATE_EVENTO", id,
            ModelloEditable.Columns, MergeExtraColumns);
    }

    /// <summary>
    /// Builds a form from a loaded header. SnapshotHash and IdClasse are always null, a null COSTO_FISSO
    /// becomes 0, and the flags are true only when the column holds the value Cols.IsY accepts.
    /// </summary>
    public static ModelloForm FormOf(IDictionary<string, object?> r) => new(
        SnapshotHash: null,
        IdAmbito: Cols.Integer(r, "ID_AMBITO"),
        IdTipologia: Cols.Integer(r, "ID_TIPOLOGIA"),
        Descr: Cols.Str(r, "DESCR_TEMPLATE"),
        Titolo: Cols.Str(r, "DESCR_TITOLO"),
        IdUtenteResp: Cols.Integer(r, "ID_UTENTE_RESP"),
        IsFunction: Cols.IsY(r, "IS_FUNCTION"),
        WorkflowType: ModelloRules.NormalizeWorkflowType(Cols.Str(r, "WORKFLOW_TYPE")),
        Attivo: Cols.IsY(r, "ATTIVO"),
        CostoFisso: Cols.Dbl(r, "COSTO_FISSO") ?? 0,
        StartFromQmobile: Cols.IsY(r, "START_FROM_QMOBILE"),
        AllowQuickStart: Cols.IsY(r, "ALLOW_QUICK_START"),
        SupportPublicInfo: Cols.IsY(r, "SUPPORT_PUBLIC_INFO"),
        LinkRevision: Cols.IsY(r, "LINK_REVISION"),
        EnableAi: Cols.IsY(r, "ENABLE_AI"),
        AiPrompt: HtmlText(r, "AI_PROMPT"),
        IdClasse: null,
        DescrEventoHtml: HtmlText(r, "DESCR_EVENTO_HTML"),
        InstructionsHtml: HtmlText(r, "INSTRUCTIONS_HTML"));

    /// <summary>
    /// Returns null when no header has this id.
    /// </summary>
    public IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();
        // The column list is joined from ModelloEditable.Columns, not from user input, so the
        // SELECT text only varies with that list.
        var rows = conn.Query(
            "SELECT " + string.Join(", ", ModelloEditable.Columns)
            + " FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id", new { id });
        var first = rows.FirstOrDefault();
        // Only the first row is used; ID_TEMPLATE_EVENTO is the header key, so at most one row is
        // expected.
        return first is null ? null : ((IDictionary<string, object?>)first).AsDict();
    }

    /// <summary>true se esistono eventi costruiti su questo modello.</summary>
    public bool HasLinkedEventi(int id)
    {
        using var conn = _db.Create();
        // Runs the same EXISTS test as the first branch of BlockReason, but on its own connection
        // and outside any transaction.
        return conn.ExecuteScalar<int>(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO WHERE ID_TEMPLATE_EVENTO = @id) THEN 1 ELSE 0 END",
            new { id }) == 1;
    }

    // Motivo per cui il modello non è cancellabile (null se cancellabile).
    public string? DeleteBlockReason(int id)
    {
        using var conn = _db.Create();
        // A null transaction makes this a plain read outside any lock, unlike the call from
        // DeleteCascade.
        return BlockReason(conn, tx: null, id);
    }

    // 1 = eventi collegati, 2 = risultati d'evento collegati, 0 = nessun legame.
    private static string? BlockReason(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int id)
    {
        // The CASE branches are tested in order, so a template with both linked events and linked
        // results yields 1 rather than 2.
        int code = conn.ExecuteScalar<int>(
            @"SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_TESTATA_EVENTO WHERE ID_TEMPLATE_EVENTO = @id) THEN 1
                          WHEN EXISTS (SELECT 1 FROM EVA_RESULTS_TYPE    WHERE ID_TEMPLATE_EVENTO = @id) THEN 2
                          ELSE 0 END", new { id }, tx);
        // The text of the reason comes from ModelloRules; a null result means deletion is allowed,
        // which is what DeleteCascade checks.
        return ModelloRules.DeleteBlockReason(code == 1, code == 2);
    }

    /// <summary>true se il modello ha righe in EVA_TEMPL_ATTIVITA.</summary>
    public bool HasDisposizioni(int id)
    {
        using var conn = _db.Create();
        // Any count above zero counts as true; a missing template yields COUNT 0 and so false.
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EVA_TEMPL_ATTIVITA WHERE ID_TEMPLATE_EVENTO = @id", new { id }) > 0;
    }

    /// <summary>
    /// Crea il modello con id prenotato dalla sequenza EVAN_ID_TEMPLATE.
    /// </summary>
    public int CreateWithNewId(ModelloForm f)
    {
        using var conn = _db.Create();
        // The connection must be open before BeginTransaction; if InsertTestata throws, tx is
        // disposed without Commit and the transaction is rolled back.
        conn.Open();
        using var tx = conn.BeginTransaction();
        int id = CreateWithNewId(conn, tx, f);
        tx.Commit();
        return id;
    }

    /// <summary>Prenota l'id senza inserire ancora.</summary>
    public int ReserveId()
    {
        // Commits the sequence step alone, so the returned id is taken even if no header is ever
        // inserted with it; InsertTestata can later use it inside another transaction.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        int id = Sequences.NextId(conn, tx, Seq);
        tx.Commit();
        return id;
    }

    // Percorso atomico: l'id è preso DENTRO la transazione del chiamante.
    public int CreateWithNewId(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, ModelloForm f)
    {
        // Both the sequence step and the insert use the caller's tx, so they commit or roll back
        // together with the rest of the caller's work.
        int id = Sequences.NextId(conn, tx, Seq);
        InsertTestata(conn, tx, id, f);
        return id;
    }

    /// <summary>
    /// Inserts a header with an id the caller already holds, as from ReserveId; unlike Update, it
    /// also writes ID_CLASSE from the form.
    /// </summary>
    public void InsertTestata(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int id, ModelloForm f)
    {
        int resolvedId = id;

        // Flags are stored through YN as "Y" or "N", and WORKFLOW_TYPE passes through the same
        // normalization as in BuildUpdate and FormOf.
        conn.Execute(@"
            INSERT INTO EVA_TEMPL_TESTATA
              (ID_TEMPLATE_EVENTO, ID_CLASSE, ID_AMBITO, ID_TIPOLOGIA, DESCR_TEMPLATE, DESCR_TITOLO,
               ID_UTENTE_RESP, IS_FUNCTION, WORKFLOW_TYPE, ATTIVO, COSTO_FISSO,
               START_FROM_QMOBILE, ALLOW_QUICK_START, SUPPORT_PUBLIC_INFO, LINK_REVISION,
               ENABLE_AI, AI_PROMPT, DESCR_EVENTO_HTML, INSTRUCTIONS_HTML)
            VALUES
              (@id, @idClasse, @idAmbito, @idTipologia, @descr, @titolo,
               @idResp, @isFunction, @workflowType, @attivo, @costoFisso,
               @qmobile, @quickStart, @publicInfo, @linkRevision,
               @enableAi, @aiPrompt, @descrEventoHtml, @instructionsHtml)",
            new
            {
                id = resolvedId,
                idClasse = f.IdClasse,
                idAmbito = f.IdAmbito,
                idTipologia = f.IdTipologia,
                descr = f.Descr,
                titolo = f.Titolo,
                idResp = f.IdUtenteResp,
                isFunction = YN(f.IsFunction),
                workflowType = ModelloRules.NormalizeWorkflowType(f.WorkflowType),
                attivo = YN(f.Attivo),
                costoFisso = f.CostoFisso,
                qmobile = YN(f.StartFromQmobile),
                quickStart = YN(f.AllowQuickStart),
                publicInfo = YN(f.SupportPublicInfo),
                linkRevision = YN(f.LinkRevision),
                enableAi = YN(f.EnableAi),
                aiPrompt = f.AiPrompt,
                descrEventoHtml = f.DescrEventoHtml,
                instructionsHtml = f.InstructionsHtml,
            }, tx);

    }

    // Colonne aggiornabili dal form (esclude ID e ID_CLASSE).
    // Allineamento colonna DB (uppercase) → parametro Dapper (lowercase camelCase); il testo
    // del SET costruito per-colonna, niente snake_case<->camelCase.
    static readonly (string db, string p)[] UpdateCols =
    {
        ("DESCR_TEMPLATE", "descr"),
        ("DESCR_TITOLO", "titolo"),
        ("ID_AMBITO", "idAmbito"),
        ("ID_TIPOLOGIA", "idTipologia"),
        ("ID_UTENTE_RESP", "idResp"),
        ("IS_FUNCTION", "isFunction"),
        ("WORKFLOW_TYPE", "workflowType"),
        ("ATTIVO", "attivo"),
        ("COSTO_FISSO", "costoFisso"),
        ("START_FROM_QMOBILE", "qmobile"),
        ("ALLOW_QUICK_START", "quickStart"),
        ("SUPPORT_PUBLIC_INFO", "publicInfo"),
        ("LINK_REVISION", "linkRevision"),
        ("ENABLE_AI", "enableAi"),
        ("AI_PROMPT", "aiPrompt"),
        ("DESCR_EVENTO_HTML", "descrEventoHtml"),
        ("INSTRUCTIONS_HTML", "instructionsHtml"),
    };

    /// <summary>
    /// HTML and prompt columns read and checked in addition to ModelloEditable.Columns; they are
    /// the ones FormOf reads through HtmlText.
    /// </summary>
    private static readonly string[] MergeExtraColumns = ["AI_PROMPT", "DESCR_EVENTO_HTML", "INSTRUCTIONS_HTML"];

    /// <summary>
    /// Yields null both when the column is missing from the row and when its value is not a string.
    /// </summary>
    internal static string? HtmlText(IDictionary<string, object?> r, string col)
        => r.TryGetValue(col, out var v) ? v as string : null;

    /// <summary>
    /// No explicit Open here: Dapper opens a closed connection for the call. A result of 0 means
    /// either no such id or a conflict with the prior values.
    /// </summary>
    public int Update(int id, ModelloForm f, IDictionary<string, object?> prior)
    {
        // The SQL and parameters are built before the connection is created, so any error while
        // building them happens before the connection exists.
        var (sql, p) = BuildUpdate(id, f, prior);
        using var conn = _db.Create();
        return conn.Execute(sql, p);
    }

    /// <summary>Update nella transazione del chiamante.</summary>
    public int Update(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int id, ModelloForm f, IDictionary<string, object?> prior)
    {
        // Same statement as the standalone overload, run inside the caller's tx so it can be
        // combined with child-table writes.
        var (sql, p) = BuildUpdate(id, f, prior);
        return conn.Execute(sql, p, tx);
    }

    /// <summary>
    /// Produces one UPDATE whose SET comes from UpdateCols and whose WHERE adds one equality per
    /// prior column, so a row edited by someone else no longer matches.
    /// </summary>
    private (string sql, DynamicParameters p) BuildUpdate(int id, ModelloForm f, IDictionary<string, object?> prior)
    {
        var sets = new StringBuilder("UPDATE EVA_TEMPL_TESTATA SET ");
        // Each placeholder name in UpdateCols must match one of the p.Add names below; adding a
        // column means touching both places.
        sets.Append(string.Join(", ", UpdateCols.Select(c => $"{c.db} = @{c.p}")));
        sets.Append(" WHERE ID_TEMPLATE_EVENTO = @id");

        // The named parameters (descr, titolo and the rest) cannot clash with the p0, p1 names
        // used for the prior values.
        var p = new DynamicParameters();
        p.Add("id", id);
        p.Add("descr", f.Descr);
        p.Add("titolo", f.Titolo);
        p.Add("idAmbito", f.IdAmbito);
        p.Add("idTipologia", f.IdTipologia);
        p.Add("idResp", f.IdUtenteResp);
        p.Add("isFunction", YN(f.IsFunction));
        p.Add("workflowType", ModelloRules.NormalizeWorkflowType(f.WorkflowType));
        p.Add("attivo", YN(f.Attivo));
        p.Add("costoFisso", f.CostoFisso);
        p.Add("qmobile", YN(f.StartFromQmobile));
        p.Add("quickStart", YN(f.AllowQuickStart));
        p.Add("publicInfo", YN(f.SupportPublicInfo));
        p.Add("linkRevision", YN(f.LinkRevision));
        p.Add("enableAi", YN(f.EnableAi));
        p.Add("aiPrompt", f.AiPrompt);
        p.Add("descrEventoHtml", f.DescrEventoHtml);
        p.Add("instructionsHtml", f.InstructionsHtml);

        // Optimistic concurrency su ogni colonna caricata (IS NULL se era NULL).
        int kp = 0;
        // Which columns are compared is decided by HeaderMergeRow.PriorColumns from the editable
        // list, the prior dictionary and MergeExtraColumns.
        foreach (var c in HeaderMergeRow.PriorColumns(ModelloEditable.Columns, prior, MergeExtraColumns))
        {
            // For example, if the first two columns are DESCR_TEMPLATE = "Audit" and COSTO_FISSO =
            // null, the WHERE gets "AND (DESCR_TEMPLATE = @p0 COLLATE Latin1_General_BIN2) AND
            // (COSTO_FISSO IS NULL)", and only p0 is added as a parameter.
            string q = $"p{kp++}";
            // A column yielded by PriorColumns but absent from prior is treated as null and so
            // compared with IS NULL.
            object? v = prior.TryGetValue(c, out var x) ? x : null;
            // Strings use the binary collation so that a change only in letter case or trailing
            // content also counts as a conflict, unlike the case-insensitive duplicate check.
            if (v is null) sets.Append($" AND ({c} IS NULL)");
            else if (v is string) { sets.Append($" AND ({c} = @{q} COLLATE Latin1_General_BIN2)"); p.Add(q, v); }
            else { sets.Append($" AND ({c} = @{q})"); p.Add(q, v); }
        }

        // The caller runs this and reads the affected-row count; nothing here tells a missing row
        // apart from a conflict.
        return (sets.ToString(), p);
    }

    /// <summary>
    /// Cancellazione del modello con tutte le tabelle figlie: workflow (step, flussi, risultati e
    /// loro CDATA), attività, domande, righe, riferimenti, sezioni CDATA, documenti, costi, foglio
    /// di calcolo e token web. Rifiutata se il modello ha eventi o risultati collegati.
    /// </summary>
    public int DeleteCascade(int id)
    {
        // All deletes share one transaction, so a failure or a block leaves every table untouched.
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Tutta la catena di guard SOTTO il lock, per evitare check-then-act con cancellazioni concorrenti.
        conn.Execute("SELECT ID_TEMPLATE_EVENTO FROM EVA_TEMPL_TESTATA WITH (UPDLOCK, HOLDLOCK) WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        // Runs after the UPDLOCK, HOLDLOCK read of the header, which holds the header row until
        // commit, so the link check and the deletes see the same state.
        string? block = BlockReason(conn, tx, id);
        // Throwing before Commit lets the disposed transaction roll back, releasing the header
        // lock.
        if (block is not null) throw ApiException.Validation("id", block);

        // Must run before WKF_RESULTS is emptied, because these rows are found only through the
        // subquery on WKF_RESULTS.
        conn.Execute(@"DELETE FROM CDATA_WKF_RESULT WHERE ID_RESULT IN
                         (SELECT ID_RESULT FROM WKF_RESULTS WHERE ID_TEMPLATE_EVENTO = @id)", new { id }, tx);
        // Flows go before steps and results, the rows they point to through ID_STEP, ID_NEXT_STEP
        // and ID_RESULT in Duplicate.
        conn.Execute("DELETE FROM WKF_FLOW                 WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_STEP_ATTIVITA  WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_DOMANDE_EVENTO WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM WKF_RESULTS             WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM WKF_STEPS               WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_ATTIVITA       WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_RIGHE          WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_REFERENCE      WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_CDATA_SECTIONS WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_TEMPL_DOCUMENTI      WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        conn.Execute("DELETE FROM EVA_COSTI                WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        // Foglio di calcolo del template (CDATA sheet): doc_spreadsheets + doc_files.
        int? dfId = conn.ExecuteScalar<int?>("SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP = 15 AND ID_ITEM = @id", new { id }, tx);
        // The file id was read just before this row is deleted; reading it afterwards would find
        // nothing and leave the DOC_FILES row in place.
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP = 15 AND ID_ITEM = @id", new { id }, tx);
        // Skipped when the template has no spreadsheet row or the row has no file id.
        if (dfId is { } df) conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @df", new { df }, tx);
        // Removes the web tokens that Duplicate copies through
        // QbwUrlTokenRepository.CopyForModello.
        conn.Execute("DELETE FROM QBW_URL_TOKENS WHERE MAIN_ID = @id AND TOKEN_TYPE = 'M'", new { id }, tx);

        // The header goes last, after every child row keyed by its id.
        int deleted = conn.Execute("DELETE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id", new { id }, tx);
        tx.Commit();
        // For a missing id the guard and child deletes still run, and 0 is returned after commit.
        return deleted; // 0 = non esiste
    }

    /// <summary>
    /// Copia in transazione: testata (nuovo id, descrizione con " (Copia)"), poi cdata/documenti/
    /// riferimenti/righe, poi la catena workflow o le attività, il foglio di calcolo e i token web.
    /// Restituisce 0 se il modello di origine non esiste.
    /// </summary>
    public int Duplicate(int sourceId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Read inside the transaction so the type and description match the rows copied below.
        var src = conn.QueryFirstOrDefault("SELECT RTRIM(WORKFLOW_TYPE) AS WT, DESCR_TEMPLATE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id", new { id = sourceId }, tx);
        // Returning before Commit disposes the transaction with nothing written.
        if (src is null) return 0; // 404

        var srcDict = ((IDictionary<string, object?>)src).AsDict();
        // A null WORKFLOW_TYPE becomes "N", so such templates take the non-"C" branch and copy
        // EVA_TEMPL_ATTIVITA.
        string workflowType = (srcDict["WT"] as string ?? "N").Trim();
        // A null description becomes empty, so the copy is named just " (Copia)".
        string descr = srcDict["DESCR_TEMPLATE"] as string ?? "";

        // Stays empty: passing it gives CopyRows no foreign-key columns to rewrite for those
        // tables.
        var remaps = new Dictionary<string, IReadOnlyDictionary<int, int>>();

        // The description is capped at 80 characters: a 75-character name plus the 8-character "
        // (Copia)" makes 83 and is cut to 80, losing part of the suffix.
        var headerMap = CopyRows(conn, tx, "EVA_TEMPL_TESTATA", Seq, "ID_TEMPLATE_EVENTO = @id",
            new { id = sourceId },
            new Dictionary<string, object?> { ["DESCR_TEMPLATE"] = Trunc(descr + " (Copia)", 80) },
            remaps);
        // CopyRows returns a map from old to new ids; for the header it holds exactly the source
        // id, found by the query above.
        int newId = headerMap[sourceId];

        // Every child copy overrides ID_TEMPLATE_EVENTO with this new id so the copied rows hang
        // off the new header.
        var byId = new Dictionary<string, object?> { ["ID_TEMPLATE_EVENTO"] = newId };
        const string byIdSql = "ID_TEMPLATE_EVENTO = @id";
        // A null sequence name is passed for the CDATA sections and documents, while the later
        // tables get sequences for new row ids.
        CopyRows(conn, tx, "EVA_TEMPL_CDATA_SECTIONS", null, byIdSql, new { id = sourceId }, byId, remaps);
        CopyRows(conn, tx, "EVA_TEMPL_DOCUMENTI", null, byIdSql, new { id = sourceId }, byId, remaps);
        CopyRows(conn, tx, "EVA_TEMPL_REFERENCE", "EVAN_ID_EVA_TEMPL_REFERENCE", byIdSql, new { id = sourceId }, byId, remaps);
        CopyRows(conn, tx, "EVA_TEMPL_RIGHE", "EVAN_ID_RIGA_TEMPLATE", byIdSql, new { id = sourceId }, byId, remaps);

        // Only "C" templates copy the workflow chain and its step-linked tables; DeleteCascade
        // clears both sets regardless of type.
        if (workflowType == "C")
        {
            // Only template-level steps (ID_EVENTO IS NULL) are copied, and ID_NEXT_STEP is
            // remapped among the copied steps themselves.
            var stepMap = CopyRows(conn, tx, "WKF_STEPS", "WKFN_ID_STEP", "ID_TEMPLATE_EVENTO = @id AND ID_EVENTO IS NULL",
                new { id = sourceId }, byId, remaps, selfRefCols: ["ID_NEXT_STEP"]);
            // Steps are copied first so stepMap can rewrite ID_STEP on each result.
            var resultMap = CopyRows(conn, tx, "WKF_RESULTS", "WKFN_ID_RESULT", byIdSql, new { id = sourceId }, byId,
                new Dictionary<string, IReadOnlyDictionary<int, int>> { ["ID_STEP"] = stepMap });
            // Needs both maps, so it must follow the step and result copies.
            CopyRows(conn, tx, "WKF_FLOW", "WKFN_ID_FLOW", "ID_TEMPLATE_EVENTO = @id AND ID_EVENTO IS NULL", new { id = sourceId }, byId,
                new Dictionary<string, IReadOnlyDictionary<int, int>>
                {
                    ["ID_STEP"] = stepMap, ["ID_NEXT_STEP"] = stepMap, ["ID_RESULT"] = resultMap,
                });

            // CDATA_WKF_RESULT: righe dei risultati copiati, con ID_RESULT rimappato.
            int[] resultIds = resultMap.Keys.ToArray();
            // Skipped when no results were copied, so the IN list is never empty; rows are
            // selected by the old result ids and moved to the new ones.
            if (resultIds.Length > 0)
                CopyRows(conn, tx, "CDATA_WKF_RESULT", null, "ID_RESULT IN @ids",
                    new { ids = resultIds }, new Dictionary<string, object?>(),
                    new Dictionary<string, IReadOnlyDictionary<int, int>> { ["ID_RESULT"] = resultMap });

            // Step activities and questions are remapped to the copied steps through ID_STEP.
            CopyRows(conn, tx, "EVA_TEMPL_STEP_ATTIVITA", "EVAN_ID_MULTI_STEPS", byIdSql, new { id = sourceId }, byId,
                new Dictionary<string, IReadOnlyDictionary<int, int>> { ["ID_STEP"] = stepMap });
            CopyRows(conn, tx, "EVA_TEMPL_DOMANDE_EVENTO", "EVAN_ID_DOMANDA_EVENTO_TEMP", byIdSql, new { id = sourceId }, byId,
                new Dictionary<string, IReadOnlyDictionary<int, int>> { ["ID_STEP"] = stepMap });
        }
        else
        {
            // Non-"C" templates copy only the plain activity list.
            CopyRows(conn, tx, "EVA_TEMPL_ATTIVITA", "EVAN_ID_ATT_TEMPLATE", byIdSql, new { id = sourceId }, byId, remaps);
        }

        // Foglio di calcolo (CDATA sheet, app 15).
        FoglioCalcolo.FoglioCalcoloRepository.CopyItem(conn, tx, 15, sourceId, newId);

        // Token web della testata del modello (QBW_URL_TOKENS).
        QbwUrlTokenRepository.CopyForModello(conn, tx, sourceId, newId);

        // The spreadsheet and token copies above ran in the same tx, so they commit with the
        // header and children.
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Thin wrapper over RowCopyEngine; the returned dictionary maps each source row id to its new
    /// id and feeds the fkRemaps of later copies.
    /// </summary>
    private static Dictionary<int, int> CopyRows(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string table, string? seqName, string whereSql, object whereArgs,
        IReadOnlyDictionary<string, object?> overrides,
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> fkRemaps,
        params IReadOnlyList<string> selfRefCols)
        => Duplica.RowCopyEngine.CopyRows(conn, tx, table, seqName, whereSql, whereArgs, overrides, fkRemaps, selfRefCols);

    /// <summary>
    /// Declared nullable but always returns "Y" or "N".
    /// </summary>
    private static string? YN(bool b) => b ? "Y" : "N";
    /// <summary>
    /// Cuts by UTF-16 length through the range operator; strings at or under max come back
    /// unchanged.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max];
}
