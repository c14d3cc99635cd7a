using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Cdata;

/// <summary>
/// Reads the custom data (CDATA) sections of a record. It returns the sections visible for the
/// record's module and type, with their field definitions. Values come from the record's current
/// data, from its template, or from a revision snapshot.
/// </summary>
public class CdataRepository
{
    /// <summary>
    /// These values must match the KORD_APP stored in CDATA_SECTIONS and the cases in
    /// LoadRecordTypeId.
    /// </summary>
    public const int CliforKordApp = 5;
    public const int PersonaleKordApp = 7;
    public const int FunzioniKordApp = 6;
    public const int EventiKordApp = 14;
    public const int ArticoliKordApp = 4;
    public const int ProgettiKordApp = 38;
    public const int AltreAnagraficheKordApp = 22;
    public const int InterventiKordApp = 23;

    /// <summary>KordApp 46 is Privati (CIT_ANAGRAFICA.ID_CITTADINI), the register of private
    /// persons. It is distinct from KordApp 5 (CLIFOR, GCF_ANAGRAFICA.ID_CONTO).</summary>
    public const int PrivatiKordApp = 46;

    private readonly IDbConnectionFactory _db;
    private readonly CdataModuleLabel _moduleLabel;

    /// <param name="moduleLabel">Resolves the labels of module lookup fields.</param>
    public CdataRepository(IDbConnectionFactory db, CdataModuleLabel moduleLabel)
    {
        _db = db;
        _moduleLabel = moduleLabel;
    }

    /// <summary>CLIFOR: the sections for the record's type, with the record's values.</summary>
    public IReadOnlyList<CdataSection> ForClifor(int idConto, int userId, bool hasDatiP)
        => ForModule(CliforKordApp, LoadRecordTypeId(CliforKordApp, idConto) ?? 0, idConto, userId, hasDatiP);

    /// <summary>Staff (KordApp 7): the sections for the employee's type.</summary>
    public IReadOnlyList<CdataSection> ForPersonale(int idDipendente, int userId, bool hasDatiP)
        => ForModule(PersonaleKordApp, LoadRecordTypeId(PersonaleKordApp, idDipendente) ?? 0, idDipendente, userId, hasDatiP);

    /// <summary>Citizens (Privati, KordApp 46): the CDATA module sections for the citizen's
    /// type. Stored values live in CDATA_VALUES_* under ID_MODULE_REC_ID = ID_CITTADINI.</summary>
    public IReadOnlyList<CdataSection> ForPrivato(int idCittadini, int userId, bool hasDatiP)
        => ForModule(PrivatiKordApp, LoadRecordTypeId(PrivatiKordApp, idCittadini) ?? 0, idCittadini, userId, hasDatiP);

    /// <summary>Departments (Funzioni, KordApp 6): the CDATA module sections for the record's
    /// type.</summary>
    public IReadOnlyList<CdataSection> ForFunzione(int idFunzione, int userId, bool hasDatiP)
        => ForModule(FunzioniKordApp, LoadRecordTypeId(FunzioniKordApp, idFunzione) ?? 0, idFunzione, userId, hasDatiP);

    /// <summary>Articles: the CDATA module sections by record type (KordApp 4,
    /// ART_ANAGRAFICA).</summary>
    public IReadOnlyList<CdataSection> ForArticolo(int idArticolo, int userId, bool hasDatiP)
        => ForModule(ArticoliKordApp, LoadRecordTypeId(ArticoliKordApp, idArticolo) ?? 0, idArticolo, userId, hasDatiP);

    /// <summary>Projects: the CDATA module sections by record type (KordApp 38,
    /// PRG_PROGETTI).</summary>
    public IReadOnlyList<CdataSection> ForProgetto(int idProgetto, int userId, bool hasDatiP)
        => ForModule(ProgettiKordApp, LoadRecordTypeId(ProgettiKordApp, idProgetto) ?? 0, idProgetto, userId, hasDatiP);

    /// <summary>Other registers: the CDATA module sections by type (KordApp 22,
    /// CES_ANAGRAFICA).</summary>
    public IReadOnlyList<CdataSection> ForAltraAnagrafica(int id, int userId, bool hasDatiP)
        => ForModule(AltreAnagraficheKordApp, LoadRecordTypeId(AltreAnagraficheKordApp, id) ?? 0, id, userId, hasDatiP);

    /// <summary>Work orders (KordApp 23, MAN_TESTATA_OPERAZIONI): the sections for the
    /// operation's type.</summary>
    public IReadOnlyList<CdataSection> ForIntervento(int id, int userId, bool hasDatiP)
        => ForModule(InterventiKordApp, LoadRecordTypeId(InterventiKordApp, id) ?? 0, id, userId, hasDatiP);

    /// <summary>
    /// Draft case, for a record that does not exist yet: the CDATA module sections of the type
    /// the new record would take. No values are read (record id 0).
    /// <paramref name="typeId"/> is validated by the caller.
    /// </summary>
    public IReadOnlyList<CdataSection> ForInterventoDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(InterventiKordApp, typeId, 0, userId, hasDatiP);

    /// <summary>
    /// Draft readers pass record id 0, so values are looked up under ID_MODULE_REC_ID = 0. The type
    /// id is taken as given, without checking it against a record.
    /// </summary>
    public IReadOnlyList<CdataSection> ForCliforDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(CliforKordApp, typeId, 0, userId, hasDatiP);

    public IReadOnlyList<CdataSection> ForPersonaleDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(PersonaleKordApp, typeId, 0, userId, hasDatiP);

    public IReadOnlyList<CdataSection> ForPrivatoDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(PrivatiKordApp, typeId, 0, userId, hasDatiP);

    public IReadOnlyList<CdataSection> ForArticoloDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(ArticoliKordApp, typeId, 0, userId, hasDatiP);

    public IReadOnlyList<CdataSection> ForAltraAnagraficaDraft(int typeId, int userId, bool hasDatiP)
        => ForModule(AltreAnagraficheKordApp, typeId, 0, userId, hasDatiP);

    /// <summary>The CDATA field Ids of this CLIFOR record that can be edited (not read-only and
    /// not computed). A saved field Id must belong to this set. Throws NotFound when the record
    /// does not exist.</summary>
    public IReadOnlySet<int> EditableFieldIds(int idConto, int userId, bool hasDatiP)
        => EditableFieldIdsFor(CliforKordApp, idConto, "Clifor", userId, hasDatiP);

    public IReadOnlySet<int> EditableFieldIdsForPersonale(int idDipendente, int userId, bool hasDatiP)
        => EditableFieldIdsFor(PersonaleKordApp, idDipendente, "Dipendente", userId, hasDatiP);

    public IReadOnlySet<int> EditableFieldIdsForPrivato(int idCittadini, int userId, bool hasDatiP)
        => EditableFieldIdsFor(PrivatiKordApp, idCittadini, "Privato", userId, hasDatiP);

    public IReadOnlySet<int> EditableFieldIdsForFunzione(int idFunzione, int userId, bool hasDatiP)
        => EditableFieldIdsFor(FunzioniKordApp, idFunzione, "Funzione", userId, hasDatiP);

    /// <summary>Evento (KordApp 14): the editable fields of the same sections as the event
    /// detail.</summary>
    public IReadOnlySet<int> EditableFieldIdsForEvento(int idEvento, int userId, bool hasDatiP)
    {
        // Same rule as EditableOf, applied to the sections ForEvento resolves, so template-driven
        // events are checked against the sections they actually show.
        var ids = new HashSet<int>();
        foreach (var s in ForEvento(idEvento, userId, hasDatiP))
            foreach (var f in s.Fields)
                if (!f.ReadOnly && !f.Computed) ids.Add(f.Id);
        return ids;
    }

    public IReadOnlySet<int> EditableFieldIdsForArticolo(int idArticolo, int userId, bool hasDatiP)
        => EditableFieldIdsFor(ArticoliKordApp, idArticolo, "Articolo", userId, hasDatiP);

    public IReadOnlySet<int> EditableFieldIdsForProgetto(int idProgetto, int userId, bool hasDatiP)
        => EditableFieldIdsFor(ProgettiKordApp, idProgetto, "Progetto", userId, hasDatiP);

    public IReadOnlySet<int> EditableFieldIdsForAltraAnagrafica(int id, int userId, bool hasDatiP)
        => EditableFieldIdsFor(AltreAnagraficheKordApp, id, "Altra anagrafica", userId, hasDatiP);

    /// <summary>
    /// EditableFieldIdsFor for the create case, where the record does not exist yet. It returns
    /// the editable fields of the sections of the type the new record would take.
    /// </summary>
    public IReadOnlySet<int> EditableFieldIdsForDraft(int kordApp, int typeId, int userId, bool hasDatiP)
        => EditableOf(ForModule(kordApp, typeId, 0, userId, hasDatiP));

    /// <summary>
    /// Excludes read-only and computed fields. Duplicate ids across sections collapse in the set.
    /// </summary>
    private static IReadOnlySet<int> EditableOf(IReadOnlyList<CdataSection> sections)
    {
        var ids = new HashSet<int>();
        foreach (var s in sections)
            foreach (var f in s.Fields)
                if (!f.ReadOnly && !f.Computed) ids.Add(f.Id);
        return ids;
    }

    public IReadOnlySet<int> EditableFieldIdsForIntervento(int id, int userId, bool hasDatiP)
        => EditableFieldIdsFor(InterventiKordApp, id, "Intervento", userId, hasDatiP);

    /// <summary>
    /// Unlike the other editable sets, read-only fields are kept here and only computed fields are
    /// excluded, so template values can be set even on fields that are read-only on records.
    /// </summary>
    public IReadOnlySet<int> EditableFieldIdsForModello(int idTemplate, int userId, bool hasDatiP)
    {
        var ids = new HashSet<int>();
        foreach (var s in ForModelloEvento(idTemplate, userId, hasDatiP))
            foreach (var f in s.Fields)
                if (!f.Computed) ids.Add(f.Id);
        return ids;
    }

    private IReadOnlySet<int> EditableFieldIdsFor(int kordApp, int recordId, string label, int userId, bool hasDatiP)
    {
        // Unlike the For* readers, which fall back to type 0, a missing record throws NotFound
        // here. That way a save never validates against an empty type.
        var typeId = LoadRecordTypeId(kordApp, recordId)
            ?? throw Common.ApiException.NotFound($"{label} {recordId} inesistente");
        return EditableOf(ForModule(kordApp, typeId, recordId, userId, hasDatiP));
    }

    /// <summary>The record's type, read from the module's own table. The table is fixed by the
    /// KordApp. Returns null when the record does not exist.</summary>
    protected internal virtual int? LoadRecordTypeId(int kordApp, int recordId)
    {
        // The KordApp decides which table and columns are read, and this switch must list every
        // KordApp constant passed here. Funzioni uses ID_FUNZIONE as both the key and the type
        // column, so a department's type is its own id. Any other KordApp throws instead of
        // running a query. Table and column names are fixed strings from this switch, never caller
        // input, which is why they can be interpolated into the SQL.
        var (table, idCol, typeCol) = kordApp switch
        {
            CliforKordApp => ("GCF_ANAGRAFICA", "ID_CONTO", "ID_TIPO_CONTO"),
            PersonaleKordApp => ("PER_ANAGRAFICA", "ID_DIPENDENTE", "ID_TIPO_ANAGR"),
            PrivatiKordApp => ("CIT_ANAGRAFICA", "ID_CITTADINI", "ID_TIPO_ANAGR"),
            FunzioniKordApp => ("MSQ_FUNZIONI", "ID_FUNZIONE", "ID_FUNZIONE"),
            EventiKordApp => ("EVA_TESTATA_EVENTO", "ID_EVENTO", "ID_CLASSE"),
            ArticoliKordApp => ("ART_ANAGRAFICA", "ID_ARTICOLO", "ID_TIPO_ARTICOLO"),
            ProgettiKordApp => ("PRG_PROGETTI", "ID_PROGETTO", "ID_TIPO_PROGETTO"),
            AltreAnagraficheKordApp => ("CES_ANAGRAFICA", "ID_CESPITE", "ID_TIPO_CESPITE"),
            InterventiKordApp => ("MAN_TESTATA_OPERAZIONI", "ID_TESTATA_OP", "ID_TIPO_OPERAZIONE"),
            _ => throw new ArgumentOutOfRangeException(nameof(kordApp), kordApp, "Unsupported CDATA module"),
        };
        using var conn = _db.Create();
        var rows = conn.Query($"SELECT {typeCol} FROM {table} WHERE {idCol} = @recordId", new { recordId })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        // No matching row gives null, which lets callers tell a missing record apart from a record
        // whose type column is empty.
        return rows.Count == 0 ? null : Syrilio.Common.Cols.IntOr(rows[0], typeCol, 0);
    }

    /// <summary>The sections of a module for a record type, with the record's current
    /// values.</summary>
    public virtual IReadOnlyList<CdataSection> ForModule(int kordApp, int typeId, int recordId, int userId, bool hasDatiP)
        => ForModuleCore(kordApp, typeId, recordId, userId, hasDatiP,
            (type, ids, dict) => LoadValues(type, ids, recordId, dict));

    /// <summary>Clifor revision: the sections are still resolved by the record's current type,
    /// but the values are read from the snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForClifor(int idConto, int histId, int userId, bool hasDatiP)
        => ForModuleCore(CliforKordApp, LoadRecordTypeId(CliforKordApp, idConto) ?? 0, idConto, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Staff revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForPersonale(int idDipendente, int histId, int userId, bool hasDatiP)
        => ForModuleCore(PersonaleKordApp, LoadRecordTypeId(PersonaleKordApp, idDipendente) ?? 0, idDipendente, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Privati revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForPrivato(int idCittadini, int histId, int userId, bool hasDatiP)
        => ForModuleCore(PrivatiKordApp, LoadRecordTypeId(PrivatiKordApp, idCittadini) ?? 0, idCittadini, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Article revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForArticolo(int idArticolo, int histId, int userId, bool hasDatiP)
        => ForModuleCore(ArticoliKordApp, LoadRecordTypeId(ArticoliKordApp, idArticolo) ?? 0, idArticolo, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Project revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForProgetto(int idProgetto, int histId, int userId, bool hasDatiP)
        => ForModuleCore(ProgettiKordApp, LoadRecordTypeId(ProgettiKordApp, idProgetto) ?? 0, idProgetto, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Altre anagrafiche revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForAltraAnagrafica(int id, int histId, int userId, bool hasDatiP)
        => ForModuleCore(AltreAnagraficheKordApp, LoadRecordTypeId(AltreAnagraficheKordApp, id) ?? 0, id, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>Funzioni revision: CDATA snapshot.</summary>
    public IReadOnlyList<CdataSection> RevisionForFunzione(int idFunzione, int histId, int userId, bool hasDatiP)
        => ForModuleCore(FunzioniKordApp, LoadRecordTypeId(FunzioniKordApp, idFunzione) ?? 0, idFunzione, userId, hasDatiP,
            (type, ids, dict) => LoadHistValues(type, ids, histId, dict));

    /// <summary>
    /// Shared by current and revision reads. The section list and visibility always come from
    /// typeId, and only valueLoader decides where the values are read from. One connection is held
    /// for the section query, while field and value reads open their own.
    /// </summary>
    private IReadOnlyList<CdataSection> ForModuleCore(int kordApp, int typeId, int recordId, int userId, bool hasDatiP,
        Action<CdataType, List<int>, Dictionary<int, string>> valueLoader)
    {
        using var conn = _db.Create();

        var secRows = conn.Query(
            """
            SELECT ID_CDATA_SEC, CDATA_SECTION_NAME, SEQUENZA, ISNULL(IS_COMMON, 'N') AS IS_COMMON
            FROM CDATA_SECTIONS
            WHERE KORD_APP = @kordApp AND ATTIVO = 'Y' AND ISNULL(HIDDEN, 'N') <> 'Y'
            ORDER BY SEQUENZA, CDATA_SECTION_NAME
            """, new { kordApp })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        // A module with no active, non-hidden sections returns early, before type assignments and
        // permissions are loaded.
        if (secRows.Count == 0) return Array.Empty<CdataSection>();

        var assignments = LoadTypeAssignments(kordApp);
        var userPerms = LoadUserPermessi(userId);

        var result = new List<CdataSection>();
        foreach (var sec in secRows)
        {
            var secId = Syrilio.Common.Cols.IntOr(sec, "ID_CDATA_SEC", 0);
            var isCommon = Syrilio.Common.Cols.IsY(sec, "IS_COMMON");
            // A section with no CDATA_MODULE_TYPE rows gets an empty set. Whether it is then shown
            // is decided by CdataSectionVisibility, together with IS_COMMON and the permissions.
            IReadOnlySet<int> assigned = assignments.TryGetValue(secId, out var set) ? set : new HashSet<int>();

            if (!CdataSectionVisibility.IsVisible(isCommon, assigned, typeId, hasDatiP, userPerms, secId))
                continue;

            // Sections left with no active fields are omitted from the result.
            var fields = FieldsForSection(secId, valueLoader); // salta se 0 campi validi
            if (fields.Count > 0)
                result.Add(new CdataSection(secId, Syrilio.Common.Cols.Str(sec, "CDATA_SECTION_NAME"), fields));
        }
        return result;
    }

    /// <summary>
    /// The sections of an Evento template (KORD_APP 14). These are the sections of the template's
    /// class, or of <paramref name="idClasse"/> when given, that are assigned to the template with
    /// VISIBLE = 'Y' (EVA_TEMPL_CDATA_SECTIONS). When the template has no assignments, all of the
    /// class's sections are returned. Without hasDatiP, only the sections the user is permitted to
    /// see are returned. Values are the template's own (ISMODELLO = 'Y').
    /// </summary>
    public virtual IReadOnlyList<CdataSection> ForModelloEvento(int idTemplate, int userId, bool hasDatiP,
        int? idClasse = null)
    {
        using var conn = _db.Create();
        // The class is @idClasse when given, otherwise the template's own class. The final OR
        // shows every section of the class when the template has no assignment rows at all. Once
        // any row exists, only the rows with VISIBLE = 'Y' count.
        var secs = conn.Query(
            """
            SELECT s.ID_CDATA_SEC, s.CDATA_SECTION_NAME, s.SEQUENZA
            FROM CDATA_SECTIONS s
            WHERE s.KORD_APP = 14 AND s.ATTIVO = 'Y' AND ISNULL(s.HIDDEN, 'N') <> 'Y'
              AND EXISTS (SELECT 1 FROM CDATA_MODULE_TYPE cmt
                          WHERE cmt.ID_CDATA_SEC = s.ID_CDATA_SEC
                            AND cmt.ID_TIPO = COALESCE(@idClasse, (SELECT ID_CLASSE FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @idTemplate)))
              AND ( EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts
                            WHERE ts.ID_CDATA_SEC = s.ID_CDATA_SEC AND ts.ID_TEMPLATE_EVENTO = @idTemplate AND ts.VISIBLE = 'Y')
                 OR NOT EXISTS (SELECT 1 FROM EVA_TEMPL_CDATA_SECTIONS ts WHERE ts.ID_TEMPLATE_EVENTO = @idTemplate) )
            ORDER BY s.SEQUENZA, s.CDATA_SECTION_NAME
            """, new { idTemplate, idClasse }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        var userPerms = LoadUserPermessi(userId);

        var result = new List<CdataSection>();
        foreach (var sec in secs)
        {
            var secId = Syrilio.Common.Cols.IntOr(sec, "ID_CDATA_SEC", 0);
            // Without hasDatiP, a section needs an explicit CDATA_SECTIONS_PERMESSI row for this
            // user.
            if (!hasDatiP && !userPerms.Contains(secId)) continue;

            // Modello values live under ID_MODULE_REC_ID = ID_TEMPLATE_EVENTO with ISMODELLO='Y'.
            var fields = FieldsForSection(secId, (type, ids, dict) => LoadValues(type, ids, idTemplate, dict, isModello: true));
            if (fields.Count > 0)
                result.Add(new CdataSection(secId, Syrilio.Common.Cols.Str(sec, "CDATA_SECTION_NAME"), fields));
        }
        return result;
    }

    /// <summary>The event's sections restricted to the fields of a workflow result
    /// (CDATA_WKF_RESULT). The result decides whether a field is mandatory and can also make it
    /// read-only. Sections without such fields are dropped.</summary>
    public virtual IReadOnlyList<CdataSection> ForEventoWorkflow(int idEvento, int resultId, int userId, bool hasDatiP)
    {
        Dictionary<int, (bool Mandatory, bool ReadOnly)> overrides;
        using (var conn = _db.Create())
        {
            overrides = conn.Query(
                """
                SELECT ID_CDATA_FLD, RTRIM(ISNULL(OBBLIGATORIO,'N')) AS OBB, RTRIM(ISNULL(ISREADONLY,'N')) AS RO
                FROM CDATA_WKF_RESULT WHERE ID_RESULT = @resultId
                """, new { resultId })
                .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r))
                .ToDictionary(
                    r => Syrilio.Common.Cols.IntOr(r, "ID_CDATA_FLD", 0),
                    r => ((Syrilio.Common.Cols.Str(r, "OBB") ?? "N") == "Y", (Syrilio.Common.Cols.Str(r, "RO") ?? "N") == "Y"));
        }
        // A result with no field rows yields no sections at all, and the event's sections are then
        // never loaded.
        if (overrides.Count == 0) return Array.Empty<CdataSection>();

        var result = new List<CdataSection>();
        foreach (var sec in ForEvento(idEvento, userId, hasDatiP))
        {
            var fields = new List<CdataField>();
            foreach (var f in sec.Fields)
                if (overrides.TryGetValue(f.Id, out var o))
                    fields.Add(f with { Mandatory = o.Mandatory, ReadOnly = f.ReadOnly || o.ReadOnly });
            if (fields.Count > 0)
                result.Add(sec with { Fields = fields });
        }
        return result;
    }

    /// <summary>The sections of an Evento (KordApp 14), chosen by the event's class. When the
    /// event comes from a template that has section assignments, the template's visible sections
    /// are used instead, with the event's own values.</summary>
    public virtual IReadOnlyList<CdataSection> ForEvento(int idEvento, int userId, bool hasDatiP)
    {
        var (idClasse, template) = LoadEventoClassTemplate(idEvento);
        // An event that does not exist, or has a null class, yields no sections.
        if (!idClasse.HasValue) return Array.Empty<CdataSection>();
        // An event with no template (ID_TEMPLATE_EVENTO null, so 0) resolves its sections by class
        // through the regular module path.
        if (template <= 0) return ForModule(EventiKordApp, idClasse.Value, idEvento, userId, hasDatiP);

        using (var conn = _db.Create())
        {
            var hasAssignments = conn.ExecuteScalar<int?>(
                "SELECT TOP 1 1 FROM EVA_TEMPL_CDATA_SECTIONS WHERE ID_TEMPLATE_EVENTO = @template",
                new { template });
            // ExecuteScalar gives null when the query returns no row. A template without any
            // section assignments therefore falls back to the class-based sections.
            if (!hasAssignments.HasValue) return ForModule(EventiKordApp, idClasse.Value, idEvento, userId, hasDatiP);
        }

        using var c = _db.Create();
        // The sections come from the template's VISIBLE = 'Y' assignments. Values are still read
        // under the event's own id, not the template's.
        var secs = c.Query(
            """
            SELECT s.ID_CDATA_SEC, s.CDATA_SECTION_NAME, s.SEQUENZA
            FROM EVA_TEMPL_CDATA_SECTIONS ts
              JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = ts.ID_CDATA_SEC
            WHERE ts.ID_TEMPLATE_EVENTO = @template
              AND ts.VISIBLE = 'Y' AND s.ATTIVO = 'Y' AND ISNULL(s.HIDDEN, 'N') <> 'Y'
            ORDER BY s.SEQUENZA, s.CDATA_SECTION_NAME
            """, new { template }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();

        var result = new List<CdataSection>();
        foreach (var sec in secs)
        {
            var secId = Syrilio.Common.Cols.IntOr(sec, "ID_CDATA_SEC", 0);
            var fields = FieldsForSection(secId, (type, ids, dict) => LoadValues(type, ids, idEvento, dict));
            if (fields.Count > 0)
                result.Add(new CdataSection(secId, Syrilio.Common.Cols.Str(sec, "CDATA_SECTION_NAME"), fields));
        }
        return result;
    }

    /// <summary>
    /// Returns (null, 0) when the event does not exist. A null template column is read as 0.
    /// </summary>
    private (int? IdClasse, int Template) LoadEventoClassTemplate(int idEvento)
    {
        using var conn = _db.Create();
        var rows = conn.Query(
            "SELECT ID_CLASSE, ISNULL(ID_TEMPLATE_EVENTO, 0) AS T FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = @idEvento",
            new { idEvento }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        return rows.Count == 0 ? (null, 0) : (Syrilio.Common.Cols.IntOr(rows[0], "ID_CLASSE", 0), Syrilio.Common.Cols.IntOr(rows[0], "T", 0));
    }

    // ── CDATA_MODULE_TYPE: (section, type) assignments of the module ───────────────────────────
    private Dictionary<int, IReadOnlySet<int>> LoadTypeAssignments(int kordApp)
    {
        // Assignments are loaded for the whole module in one query and grouped by section.
        // Duplicate (section, type) rows collapse in the set.
        var dict = new Dictionary<int, HashSet<int>>();
        using var conn = _db.Create();
        foreach (var r in conn.Query(
            "SELECT m.ID_CDATA_SEC, m.ID_TIPO FROM CDATA_MODULE_TYPE m JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = m.ID_CDATA_SEC WHERE s.KORD_APP = @kordApp",
            new { kordApp }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList())
        {
            var sec = Syrilio.Common.Cols.IntOr(r, "ID_CDATA_SEC", 0);
            var tip = Syrilio.Common.Cols.IntOr(r, "ID_TIPO", 0);
            if (!dict.TryGetValue(sec, out var set)) dict[sec] = set = new HashSet<int>();
            set.Add(tip);
        }
        return dict.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<int>)kv.Value);
    }

    /// <summary>
    /// Permissions are returned for every module's sections. Callers filter by section id.
    /// </summary>
    private IReadOnlySet<int> LoadUserPermessi(int userId)
    {
        using var conn = _db.Create();
        return conn.Query("SELECT ID_CDATA_SEC FROM CDATA_SECTIONS_PERMESSI WHERE ID_UTENTE = @userId", new { userId })
            .Select(r => Syrilio.Common.Cols.IntOr(DapperExtensions.AsDict((IDictionary<string, object>)r), "ID_CDATA_SEC", 0)).ToHashSet();
    }

    /// <summary>The active fields of a section, with values read through
    /// <paramref name="valueLoader"/> for each group of fields of the same type. A section
    /// without active fields yields an empty list.</summary>
    private IReadOnlyList<CdataField> FieldsForSection(int secId, Action<CdataType, List<int>, Dictionary<int, string>> valueLoader)
    {
        // HINT_TEXT and WATERMARK are selected only when CDATA_FIELDS has those columns. The
        // SchemaSql helper supplies the same alias either way, so the row keys read further down
        // stay the same.
        using var conn = _db.Create();
        var fieldRows = conn.Query(
            $"""
            SELECT ID_CDATA_FLD, CDATA_NAME, CDATA_TYPE, CMB_VALUE, OBBLIGATORIO, SOLO_LETTURA,
                   MIN_VALUE, MAX_VALUE, {SchemaSql.OptionalSelect(SchemaColumns.Has(conn, "CDATA_FIELDS", "HINT_TEXT"), "HINT_TEXT", "HINT_TEXT", "nvarchar(1024)")}, {SchemaSql.OptionalSelect(SchemaColumns.Has(conn, "CDATA_FIELDS", "WATERMARK"), "WATERMARK", "WATERMARK", "nvarchar(1024)")}
            FROM CDATA_FIELDS
            WHERE ID_CDATA_SEC = @secId AND ATTIVO = 'Y'
            ORDER BY SEQUENZA, CDATA_NAME
            """, new { secId })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList();
        // A section without active fields skips the value queries entirely.
        if (fieldRows.Count == 0) return Array.Empty<CdataField>();

        // The raw CDATA_TYPE code is kept alongside the mapped CdataType because IsComputed and
        // CdataModuleLabel.KindOf work from the raw code, not the mapped type. A null CDATA_TYPE
        // defaults to code 5.
        var types = new Dictionary<int, int>(); // field -> raw CDATA_TYPE
        var typeGroups = new Dictionary<CdataType, List<int>>();
        foreach (var cmb in fieldRows)
        {
            var id = Syrilio.Common.Cols.IntOr(cmb, "ID_CDATA_FLD", 0);
            var raw = Syrilio.Common.Cols.IntOr(cmb, "CDATA_TYPE", 5);
            types[id] = raw;
            var t = CdataTypeExtensions.FromCode(raw);
            if (!typeGroups.TryGetValue(t, out var g)) typeGroups[t] = g = new List<int>();
            g.Add(id);
        }

        var values = new Dictionary<int, string>();
        // One value query runs per distinct type group, not per field, because each CdataType has
        // its own value table. All groups write into the same dictionary, keyed by field id.
        foreach (var (type, ids) in typeGroups)
            valueLoader(type, ids, values);

        var result = new List<CdataField>(fieldRows.Count);
        foreach (var cmb in fieldRows)
        {
            var fieldId = Syrilio.Common.Cols.IntOr(cmb, "ID_CDATA_FLD", 0);
            var raw = types[fieldId];
            var cdataType = CdataTypeExtensions.FromCode(raw);
            var cmbValue = Syrilio.Common.Cols.Str(cmb, "CMB_VALUE");
            var isComputed = CdataTypeExtensions.IsComputed(raw);
            values.TryGetValue(fieldId, out var value);

            var combo = cdataType == CdataType.Combo ? ComboSpec.Parse(cmbValue) : null;
            var labels = combo?.Labels;
            var dependsOn = combo?.DependsOn;
            // Parent indexes are exposed only when the combo depends on another field. Otherwise
            // options stays null.
            var options = dependsOn.HasValue ? combo!.Options.Select(o => o.ParentIndex).ToList() : null;
            // comboValues stays null unless at least one option carries a numeric value. When any
            // option has one, the list holds one entry per option, with null for options that lack
            // a value.
            IReadOnlyList<double?>? comboValues = combo is null || !combo.Options.Any(o => o.Value.HasValue)
                ? null
                : combo.Options.Select(o => o.Value).ToList();

            double? min = null, max = null;
            if (cdataType is CdataType.Integer or CdataType.Float)
            {
                // A stored 0 means "no bound". For example, MIN_VALUE 0 and MAX_VALUE 100 give min
                // null and max 100, so a real bound of exactly 0 cannot be expressed.
                min = ZeroAsNull(Syrilio.Common.Cols.Dbl(cmb, "MIN_VALUE"));
                max = ZeroAsNull(Syrilio.Common.Cols.Dbl(cmb, "MAX_VALUE"));
            }

            // WATERMARK: testo segnaposto mostrato nel campo vuoto; vuoto o solo spazi → null.
            var waterMarkText = Syrilio.Common.Cols.Str(cmb, "WATERMARK");
            // Whitespace-only watermark text is treated as no placeholder.
            var placeholder = !string.IsNullOrWhiteSpace(waterMarkText) ? waterMarkText : null;

            // Direttive CMB_VALUE: "TextMask", maschera di input, solo per i Text.
            var textMask = cdataType == CdataType.Text ? CdataDirectives.TextMask(cmbValue) : null;
            // "MultiLine": righe del Memo.
            var memoRows = cdataType == CdataType.Memo ? CdataDirectives.MemoRows(cmbValue) : null;
            // Raggruppamento delle migliaia degli Integer.
            bool? grouping = cdataType == CdataType.Integer ? CdataDirectives.IntGrouping(cmbValue) : null;
            // Cifre decimali dei Float.
            int? decimals = null;
            // Campi calcolati: formula, raggruppamento e decimali dalla direttiva Formula.
            string? formula = null;
            bool? formulaGrouping = null;
            // For computed fields the decimals come from the Formula directive, and the Float
            // directive is not consulted. A blank formula text becomes null.
            if (isComputed)
            {
                var (formulaText, parsedGrouping, parsedDecimals) = CdataFormula.Parse(cmbValue);
                formula = string.IsNullOrWhiteSpace(formulaText) ? null : formulaText;
                formulaGrouping = parsedGrouping;
                decimals = parsedDecimals;
            }
            else if (cdataType == CdataType.Float)
                decimals = CdataDirectives.FloatDecimals(cmbValue);

            // Campi Modulo: il valore CDATA è un codice; il tipo di lookup e l'etichetta li
            // risolve il server.
            string? lookupKind = null, resolvedLabel = null;
            if (cdataType == CdataType.Module)
            {
                // Module fields store a code. The lookup kind depends on the raw type code, and
                // the label is resolved from the stored value.
                lookupKind = CdataModuleLabel.KindOf(raw);
                resolvedLabel = DecodeModuleLabel(raw, value);
            }

            result.Add(new CdataField(
                fieldId,
                Syrilio.Common.Cols.Str(cmb, "CDATA_NAME"),
                cdataType.Label(),
                combo?.Control,
                combo?.Columns,
                labels,
                isComputed,
                Syrilio.Common.Cols.IsY(cmb, "OBBLIGATORIO"),
                Syrilio.Common.Cols.IsY(cmb, "SOLO_LETTURA"),
                Syrilio.Common.Cols.Str(cmb, "HINT_TEXT"),
                value,
                lookupKind,
                resolvedLabel,
                dependsOn,
                options,
                comboValues,
                textMask,
                memoRows,
                grouping,
                decimals,
                min,
                max,
                formula,
                formulaGrouping,
                placeholder));
        }
        return result;
    }

    /// <summary>
    /// Treats both 0 and null as "no bound".
    /// </summary>
    private static double? ZeroAsNull(double? v) => v is 0 or null ? null : v;

    private string? DecodeModuleLabel(int typeCode, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Values that are blank or not an integer produce no label, and the raw value is still
        // returned.
        if (!int.TryParse(value.Trim(), out var id)) return null;
        return _moduleLabel.Label(typeCode, id);
    }

    /// <summary>The current CDATA_VALUES_* of the given fields of this type for a record. With
    /// <paramref name="isModello"/>, the template values (ISMODELLO = 'Y') are read. Otherwise the
    /// record's own values are read (ISMODELLO null or not 'Y').</summary>
    private void LoadValues(CdataType type, List<int> fieldIds, int recordId, Dictionary<int, string> out_, bool isModello = false)
    {
        if (fieldIds.Count == 0) return;
        // Template values and record values share the same table and are told apart only by
        // ISMODELLO. A null ISMODELLO counts as a record value.
        var modFilter = isModello ? "ISMODELLO = 'Y'" : "(ISMODELLO IS NULL OR ISMODELLO <> 'Y')";
        var sql = $"SELECT ID_CDATA_FLD, VALUE FROM {CdataTypeExtensions.ValueTable(type)} WHERE ID_MODULE_REC_ID = @recordId AND {modFilter} AND ID_CDATA_FLD IN @ids";
        using var conn = _db.Create();
        foreach (var row in conn.Query(sql, new { recordId, ids = fieldIds })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList())
        {
            var fieldId = Syrilio.Common.Cols.IntOr(row, "ID_CDATA_FLD", 0);
            // If several rows exist for one field, the last row read wins.
            out_[fieldId] = FormatValue(type, row["VALUE"]);
        }
    }

    /// <summary>CDATA_VALUES_HIST_* for the fields of this type and snapshot header.</summary>
    private void LoadHistValues(CdataType type, List<int> fieldIds, int histId, Dictionary<int, string> out_)
    {
        if (fieldIds.Count == 0) return;
        // Snapshot rows are keyed by the history header id, not the record id, and the value sits
        // in the DATA column.
        var sql = $"SELECT ID_CDATA_FLD, DATA FROM {CdataTypeExtensions.HistValueTable(type)} WHERE ID_CDATA_HIST_LIST = @histId AND ID_CDATA_FLD IN @ids";
        using var conn = _db.Create();
        foreach (var row in conn.Query(sql, new { histId, ids = fieldIds }).Select(r => DapperExtensions.AsDict((IDictionary<string, object>)r)).ToList())
            out_[Syrilio.Common.Cols.IntOr(row, "ID_CDATA_FLD", 0)] = FormatValue(type, row["DATA"]);
    }

    internal static string? FormatValue(CdataType type, object? val)
    {
        // A null or DBNull value stays null, so it is never formatted as an empty string or
        // "false".
        if (val is null or DBNull) return null;
        return type switch
        {
            CdataType.Boolean => string.Equals(val.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "true" : "false",
            CdataType.Date => val is DateTime dt ? dt.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : val.ToString() ?? string.Empty,
            _ => FormatScalar(val),
        };
    }

    // Numeri in cultura invariante (punto come separatore decimale).
    private static string FormatScalar(object val)
        => val switch
        {
            decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
            IFormattable fm => fm.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => val.ToString()?.Trim() ?? string.Empty,
        };
}
