/*
 * Reads the account registry with Dapper; each public repository method opens its own connection
 * from the injected factory and disposes it before returning. The two list reads combine a
 * closed-account filter with a row-visibility predicate, and both the SQL and its parameters come
 * from the same visibility context. The detail read checks the schema for an optional note column
 * before it builds its SQL. Every query turns its dynamic rows into dictionaries and passes them
 * to the matching record's FromRow. A small record derives rename-guard flags from the same
 * account row.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;

namespace Syrilio.Clifor;

/// <summary>
/// Holds no state besides the connection factory, so a single instance can serve concurrent calls
/// as far as the factory allows.
/// </summary>
public sealed class CliforRepository
{
    /// <summary>
    /// Source of a new connection for every call; nothing here keeps a connection open between
    /// calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    internal static string ListSql(VisibilityContext ctx) => $"""
        SELECT g.ID_CONTO, g.COD_CONTO, g.RAGIONE_SOCIALE, g.ID_TIPO_CONTO,
               t.DESCR_TIPO_CONTO, g.COMUNE, g.COD_PROVINCIA, g.STATO_CONTO
        FROM GCF_ANAGRAFICA g
        LEFT JOIN GCF_TIPI_CONTO t ON t.ID_TIPI_CLIFOR = g.ID_TIPO_CONTO
        WHERE (@includeClosed = 1 OR g.STATO_CONTO IS NULL OR g.STATO_CONTO <> 'C')
        {ModuleVisibility.AndWhere(5, "g", ctx)}
        ORDER BY g.RAGIONE_SOCIALE
        """;

    // C-15 / O8 / C-30: per-id read joining the type switches (drives visible tabs),
    // including the optional hand NOTE_HTML column. Selected to match CliforDetail.FromRow.
    // Pub 1: the collegamenti tab is shown only when a reverse reference or a custom-data link
    // exists for this clifor, deciding on the UNFILTERED reference data exactly like Delphi's
    // ShowLinkTab (which runs ShowRowsModuleLink with no extra WHERE — clausolaWhere is only set by
    // the datagrid path). HAS_COLLEGAMENTI is therefore an UNFILTERED existence probe: no row-security
    // (VisibilityContext) predicate and no modello filter, faithful to the module-wide ShowLinkTab.
    // NGT_QAPPS_DATA holds only non-deleted clifor data rows, so it needs no DEL_DATE predicate.
    // Pub 2: the progetti-collegati tab is shown only when at least one project is linked to this
    // clifor — Delphi frAnaCliFor.pas:868 `tbsPrgCollegati.TabVisible := (not sqlPrgCollegati.IsEmpty)`,
    // deciding on the sqlPrgCollegati GRID dataset (clausolaWhere unchanged, so unfiltered by row
    // security). The EXISTS therefore mirrors ProgettiSql's JOIN shape EXACTLY: it must apply the
    // same INNER JOIN PRG_TIPI_PROGETTO (tipo progetto) and INNER JOIN V_UTENTI_DIPENDENTI (responsabile)
    // so that a project which the grid would drop (LEFT-/INNER-join non-match) does NOT show the tab.
    private static string ByIdSql(string noteHtmlCol) => $"""
        SELECT g.ID_CONTO, g.COD_CONTO, g.RAGIONE_SOCIALE, g.ID_TIPO_CONTO,
               g.CODICE_FISCALE, g.PARTITA_IVA, g.CONTATTO_PRINCIPALE, g.TIPO_PERSONA,
               g.INDIRIZZO, g.CAP, g.COMUNE, g.COD_PROVINCIA, g.COD_STATO,
               g.TELEFONO, g.CELLULARE, g.FAX, g.E_MAIL, g.INTERNET, g.STATO_CONTO, {noteHtmlCol},
               g.IS_MAIN_COMPANY, g.PROF_ID, g.PARENT_PROF_ID,
               t.DESCR_TIPO_CONTO, t.SHOW_CUSTOMDATA, t.SHOW_REFERENCES, t.SHOW_CONTATTI,
               t.SHOW_INDIRIZZI, t.SHOW_PROMEMORIA, t.SHOW_DOCUMENTS,
               -- Collegamenti tab shown only when the clifor has linked records (hide-when-empty, Delphi
               -- ShowLinkTab). The clifor tab federates BOTH sub-tab sources, so the flag is the union of:
               --   * reverse references pointing at this clifor (EVA_REFERENCES, destination KORD_APP=5), and
               --   * custom-data links to this clifor (CDATA_MODULE_VALUES via a C_TYP_CLIFOR field, type 9), and
               --   * active Qapp data rows of this clifor (NGT_QAPPS_DATA, the QApp sub-tab).
               -- Unfiltered by row security, matching the per-module reads' HAS_COLLEGAMENTI EXISTS.
               CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                 JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                 WHERE ER.ID_FOR_ALL = g.ID_CONTO AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 5)
                      OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV
                                 JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                                 JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                                 WHERE CMV.VALUE = g.ID_CONTO AND CF.CDATA_TYPE = 9
                                   AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                      OR {QappDataLinks.Exists("g.ID_CONTO", 5)}
                    THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI,
               -- Progetti collegati tab shown only when the clifor has at least one linked project
               -- (hide-when-empty). Faithful to Delphi frAnaCliFor.pas:868
               --   tbsPrgCollegati.TabVisible := (not sqlPrgCollegati.IsEmpty);
               -- which decides on the GRID dataset, so this EXISTS must mirror ProgettiSql's INNER JOINs
               -- (tipo progetto, and responsabile via V_UTENTI_DIPENDENTI): a project whose tipo or
               -- responsabile doesn't resolve is dropped from the grid and must NOT show the tab.
               CASE WHEN EXISTS (SELECT 1 FROM PRG_PROGETTI PP
                                 INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
                                 INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
                                 WHERE PP.ID_CONTO = g.ID_CONTO)
                    THEN 'Y' ELSE 'N' END AS HAS_PROGETTI
        FROM GCF_ANAGRAFICA g
        LEFT JOIN GCF_TIPI_CONTO t ON t.ID_TIPI_CLIFOR = g.ID_TIPO_CONTO
        WHERE g.ID_CONTO = @id
        """;

    /// <summary>
    /// Built once when the type is first used. IndirizziVersions supplies the address column list
    /// with the GAI. prefix. The LEFT JOIN keeps addresses whose type does not resolve, and those
    /// rows carry a null type description.
    /// </summary>
    private static readonly string IndirizziSql = $"""
        SELECT GAI.ID_INDIRIZZO, GTI.DESCR_TIPO_INDIRIZZO, {IndirizziVersions.SelectList("GAI.")}
        FROM GCF_ANAGRAFICA_INDIRIZZI GAI
          LEFT JOIN GCF_TIPI_INDIRIZZO GTI ON GTI.ID_TIPO_INDIRIZZO = GAI.ID_TIPO_INDIRIZZO
        WHERE GAI.ID_CONTO = @idConto
        ORDER BY GAI.ID_INDIRIZZO
        """;

    /// <summary>
    /// Lists every address type regardless of account, ordered by SEQUENZA and then by description,
    /// to fill a type picker.
    /// </summary>
    private const string TipiIndirizzoSql = """
        SELECT ID_TIPO_INDIRIZZO, DESCR_TIPO_INDIRIZZO
        FROM GCF_TIPI_INDIRIZZO
        ORDER BY SEQUENZA, DESCR_TIPO_INDIRIZZO
        """;

    // Port of Delphi sqlPrgCollegati (frAnaCliFor.pas:528-548): projects linked to the
    // clifor via ID_CONTO, ordered by COD_PROGETTO. The response columns mirror gtwCodProgetto /
    // gtwDescrProgetto / gtwDescrTipoProgetto / gtwDescrPriorita / gtwDescrResponsabile / the dates
    // plus the price-list article.
    private const string ProgettiSql = """
        SELECT PP.ID_PROGETTO, PP.COD_PROGETTO, PP.DESCR_PROGETTO,
               PTP.DESCR_TIPO_PROGETTO, PTPR.DESCR_PRIORITA, VUD.DESCR_DIPENDENTE,
               CAST((AA.COD_ARTICOLO + ' ' + AA.DESCR_ARTICOLO) AS NVARCHAR(150)) AS DESCR_ARTICOLO,
               CONVERT(varchar(10), PP.DATA_INIZIO, 23)    AS DATA_INIZIO,
               CONVERT(varchar(10), PP.DATA_FINE_PREV, 23) AS DATA_FINE_PREV,
               CONVERT(varchar(10), PP.DATA_FINE, 23)      AS DATA_FINE
        FROM PRG_PROGETTI PP
          INNER JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
          LEFT OUTER JOIN PRG_TIPI_PRIORITA PTPR ON PTPR.ID_TIPO_PRIORITA = PP.ID_TIPO_PRIORITA
          LEFT OUTER JOIN ART_ANAGRAFICA AA ON AA.ID_ARTICOLO = PP.ID_ARTICOLO
          INNER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_UTENTE = PP.ID_RESPONSABILE
        WHERE PP.ID_CONTO = @idConto
        ORDER BY PP.COD_PROGETTO
        """;

    /// <summary>
    /// The factory is stored as given and is not checked here.
    /// </summary>
    public CliforRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// The caller builds the visibility context from the connection this method has just opened, so
    /// any lookups that context needs run on the same connection before the list query.
    /// </summary>
    public List<Clifor> FindAll(Func<IDbConnection, VisibilityContext> contextOn, bool includeClosed)
    {
        using var conn = _db.Create();
        // contextOn runs first; its result supplies both the SQL predicate and the parameters
        // inside Query.
        return Query(conn, contextOn(conn), includeClosed);
    }

    // Lookup path for a picker. No closed filter: closed accounts are included.
    public List<Clifor> FindForPicker(VisibilityContext ctx)
    {
        using var conn = _db.Create();
        // Visibility filtering still applies; only the closed-state clause is neutralised.
        return Query(conn, ctx, true);
    }

    /// <summary>
    /// Rows keep the ORDER BY RAGIONE_SOCIALE order. Each Dapper dynamic row is cast to a
    /// dictionary and normalised by AsDict before Clifor.FromRow maps it.
    /// </summary>
    private static List<Clifor> Query(IDbConnection conn, VisibilityContext ctx, bool includeClosed) =>
        conn.Query(ListSql(ctx), ctx.ParametersWith(new { includeClosed })).Select(r => Clifor.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();

    /// <summary>
    /// Returns null when no account has this id.
    /// </summary>
    public CliforDetail? FindById(int id)
    {
        using var conn = _db.Create();
        // The column check runs on every call, on the same connection, so the generated SELECT
        // never names NOTE_HTML on a database that lacks it. OptionalSelect picks the fragment
        // that ByIdSql interpolates into its select list.
        var noteHtmlCol = SchemaSql.OptionalSelect(
            SchemaColumns.Has(conn, "GCF_ANAGRAFICA", "NOTE_HTML"), "g.NOTE_HTML", "NOTE_HTML", "nvarchar(max)");
        // Only the first row is used; the WHERE on ID_CONTO is the sole filter.
        object? row = conn.Query(ByIdSql(noteHtmlCol), new { id }).FirstOrDefault();
        return row is null ? null : CliforDetail.FromRow(((IDictionary<string, object>)row).AsDict());
    }

    /// <summary>
    /// Returns every characteristic type, ordered by group and description, independent of any
    /// account.
    /// </summary>
    public List<CliforCarattTipo> CaratterizzazioniTipi()
    {
        using var conn = _db.Create();
        return conn.Query(CarattTipiSql).Select(r => CliforCarattTipo.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    private const string CarattTipiSql =
        "SELECT ID_TIPO_CARATT, DESCR_CARATT, GRUPPO FROM GCF_TIPI_CARATT ORDER BY GRUPPO, DESCR_CARATT";

    // Faithful port of Delphi sqlAnaCaratt (frAnaCliFor.pas:729-741): caratterizzazioni are kept in
    // GCF_CARATTERIZZAZIONI (not custom data), joined to GCF_TIPI_CARATT for the label and group.
    private const string CaratterizzazioniSql = """
        SELECT GC.ID_CARATTERIZZAZIONE, GC.ID_TIPO_CARATT, GTC.DESCR_CARATT, GTC.GRUPPO
        FROM GCF_CARATTERIZZAZIONI GC
          JOIN GCF_TIPI_CARATT GTC ON GTC.ID_TIPO_CARATT = GC.ID_TIPO_CARATT
        WHERE GC.ID_CONTO = @idConto
        ORDER BY GTC.GRUPPO, GTC.DESCR_CARATT
        """;

    /// <summary>
    /// Returns only the characteristics whose type exists, because the JOIN is inner. No visibility
    /// context is applied here or in the other per-account reads below.
    /// </summary>
    public List<CliforCaratterizzazione> Caratterizzazioni(int idConto)
    {
        using var conn = _db.Create();
        return conn.Query(CaratterizzazioniSql, new { idConto }).Select(r => CliforCaratterizzazione.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>
    /// Rows come back ordered by ID_INDIRIZZO and mapped one by one to CliforIndirizzo.
    /// </summary>
    public List<CliforIndirizzo> Indirizzi(int idConto)
    {
        using var conn = _db.Create();
        return conn.Query(IndirizziSql, new { idConto }).Select(r => CliforIndirizzo.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>
    /// Unlike Indirizzi, this read takes no account id, so every row of GCF_TIPI_INDIRIZZO is
    /// returned.
    /// </summary>
    public List<TipoIndirizzoLookup> TipiIndirizzo()
    {
        using var conn = _db.Create();
        return conn.Query(TipiIndirizzoSql).Select(r => TipoIndirizzoLookup.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    // Projects linked to this clifor (Delphi Progetti Collegati).
    public List<CliforProgetto> Progetti(int idConto)
    {
        using var conn = _db.Create();
        // Projects whose type or responsible user does not resolve are dropped by the inner joins,
        // which is the same shape the HAS_PROGETTI flag in the detail read tests.
        return conn.Query(ProgettiSql, new { idConto }).Select(r => CliforProgetto.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }
}

/// <summary>
/// Flags read from the account row that tell callers whether renaming this account needs special
/// handling.
/// </summary>
public sealed record CliforRenameGuard(bool IsMainCompany, bool IsProfCompany, int ProfId)
{
    /// <summary>
    /// Shared default with both flags false and ProfId 0, for use where no account row is
    /// available.
    /// </summary>
    public static readonly CliforRenameGuard None = new(false, false, 0);

    // Reads the clifor's own IS_MAIN_COMPANY / PROF_ID / PARENT_PROF_ID columns. IsProfCompany is set
    // when PARENT_PROF_ID is 0 and PROF_ID is not; PROF_ID is passed through as is.
    public static CliforRenameGuard FromRow(IDictionary<string, object?> r)
    {
        var profId = Syrilio.Common.Cols.IntOr(r, "PROF_ID");
        var parent = Syrilio.Common.Cols.IntOr(r, "PARENT_PROF_ID");
        // Example: PROF_ID 12 and PARENT_PROF_ID 0 give IsProfCompany true. PARENT_PROF_ID 7 gives
        // false. PROF_ID 0 gives false whatever the parent is.
        return new CliforRenameGuard(Syrilio.Common.Cols.IsY(r, "IS_MAIN_COMPANY"), parent == 0 && profId != 0, profId);
    }
}
