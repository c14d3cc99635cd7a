using System.Data.Common;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Common.Visibility;

namespace Syrilio.Clifor;

/// <summary>
/// Anagrafica Clifor (cliente/fornitore) — port of frAnaCliFor grid. The grid selects
/// only a few columns (RAGIONE_SOCIALE, COMUNE, COD_CONTO, ID_CONTO) plus the joined
/// descr/state; the detail loads all the identity + address fields.
/// </summary>
public sealed class CliforRepository
{
    /// <summary>
    /// The `1 = 1` lets the visibility fragment be appended as it comes, whether it adds AND
    /// conditions or nothing. Its parameters come from ctx.Parameters(), so the SQL and the
    /// parameters must be built from the same context.
    /// </summary>
    private static string ListSql(VisibilityContext ctx) => $"""

        SELECT g.ID_CONTO, g.COD_CONTO, g.RAGIONE_SOCIALE, g.ID_TIPO_CONTO,
               t.DESCR_TIPO_CONTO, g.COMUNE, g.COD_PROVINCIA, g.STATO_CONTO
        FROM GCF_ANAGRAFICA g
        LEFT JOIN GCF_TIPI_CONTO t ON t.ID_TIPI_CLIFOR = g.ID_TIPO_CONTO
        WHERE 1 = 1{ModuleVisibility.AndWhere(5, "g", ctx)}
        ORDER BY g.RAGIONE_SOCIALE
        """;

    // NOTE_HTML is the rich-text (HTML) anagrafica note. It is selected only when the live
    // GCF_ANAGRAFICA carries it.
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

    // Progetti collegati sub-tab (ReadProject): every project whose customer is this clifor, with its
    // type, priority, responsible, article (code + description) and dates as yyyy-MM-dd.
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

    // Caratterizzazioni sub-tab: the customer/supplier characterization types
    // (frAnaCliFor.pas CaratterizzazioniSQL -> CliForCaratterizzazioni). GCF_CARATTERIZZAZIONI is the
    // multi-select assignment, keyed to the clifor by ID_CONTO; joined to GCF_TIPI_CARATT.
    private const string CaratterizzazioniSql = """

        SELECT GC.ID_CARATTERIZZAZIONE, GC.ID_TIPO_CARATT, GTC.DESCR_CARATT, GTC.GRUPPO
        FROM GCF_CARATTERIZZAZIONI GC
          JOIN GCF_TIPI_CARATT GTC ON GTC.ID_TIPO_CARATT = GC.ID_TIPO_CARATT
        WHERE GC.ID_CONTO = @idConto
        ORDER BY GTC.GRUPPO, GTC.DESCR_CARATT
        """;

    // Full caratterizzazione-type catalogue (GCF_TIPI_CARATT), for the editor's add-assignment
    // picker: a plain pick list with no visibility filter.
    private const string CarattTipiSql = "SELECT ID_TIPO_CARATT, DESCR_CARATT, GRUPPO FROM GCF_TIPI_CARATT ORDER BY GRUPPO, DESCR_CARATT";

    // Indirizzi sub-tab: the anagrafica addresses (frAnaCliFor.pas IndirizziSQL -> GCF_AIndirizzi).
    // GCF_ANAGRAFICA_INDIRIZZI rows keyed to the clifor by ID_CONTO, type re-joined for the
    // editable dropdown, address columns selected through IndirizziVersions.
    private static readonly string IndirizziSql = $"""

        SELECT GAI.ID_INDIRIZZO, GTI.DESCR_TIPO_INDIRIZZO, {IndirizziVersions.SelectList("GAI.")}
        FROM GCF_ANAGRAFICA_INDIRIZZI GAI
          LEFT JOIN GCF_TIPI_INDIRIZZO GTI ON GTI.ID_TIPO_INDIRIZZO = GAI.ID_TIPO_INDIRIZZO
        WHERE GAI.ID_CONTO = @idConto
        ORDER BY GAI.ID_INDIRIZZO
        """;

    /// <summary>
    /// Ordered by SEQUENZA, and DESCR_TIPO_INDIRIZZO only breaks ties between equal sequence
    /// values.
    /// </summary>
    private const string TipiIndirizzoSql = """

        SELECT ID_TIPO_INDIRIZZO, DESCR_TIPO_INDIRIZZO
        FROM GCF_TIPI_INDIRIZZO
        ORDER BY SEQUENZA, DESCR_TIPO_INDIRIZZO
        """;

    private readonly IDbConnectionFactory _db;

    public CliforRepository(IDbConnectionFactory db) => _db = db;

    public List<Clifor> FindAll(VisibilityContext ctx)
    {
        using var conn = _db.Create();
        // Rows are mapped and collected by ToList inside the using, before the connection is
        // disposed. Each Dapper row is cast to IDictionary<string, object>. No visible rows gives
        // an empty list.
        return conn.Query(ListSql(ctx), ctx.Parameters()).Select(r => Clifor.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>
    /// The picker returns exactly FindAll's visibility-filtered list, so any change to ListSql
    /// changes the picker too.
    /// </summary>
    public List<Clifor> FindForPicker(VisibilityContext ctx) => FindAll(ctx);

    /// <summary>
    /// This reads by id alone and applies no VisibilityContext, unlike FindAll.
    /// </summary>
    public CliforDetail? FindById(int id)
    {
        using var conn = _db.Create();
        // The schema is checked on this connection on every call, so one query serves databases
        // with or without GCF_ANAGRAFICA.NOTE_HTML. The column, its alias and its type all go to
        // OptionalSelect, which yields the select item spliced into ByIdSql.
        var noteHtmlCol = SchemaSql.OptionalSelect(SchemaColumns.Has(conn, "GCF_ANAGRAFICA", "NOTE_HTML", null), "g.NOTE_HTML", "NOTE_HTML", "nvarchar(max)");
        // Only the first row is mapped. An unknown id returns null instead of throwing.
        var row = conn.Query(ByIdSql(noteHtmlCol), new { id }).FirstOrDefault();
        return row is null ? null : CliforDetail.FromRow(((IDictionary<string, object>)row).AsDict());
    }

    /// <summary>Progetti collegati sub-tab read — every project of this clifor (ReadProject).</summary>
    public List<CliforProgetto> Progetti(int idConto)
    {
        using var conn = _db.Create();
        // The rows here depend on ProgettiSql's INNER JOINs, and HAS_PROGETTI in ByIdSql repeats
        // them. Change both together, or the tab flag and the grid can disagree.
        return conn.Query(ProgettiSql, new { idConto })
            .Select(r => CliforProgetto.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Caratterizzazioni sub-tab read — this clifor's type assignments (CaratterizzazioniSQL).</summary>
    public List<CliforCaratterizzazione> Caratterizzazioni(int idConto)
    {
        using var conn = _db.Create();
        // A clifor with no assignments gives an empty list. The inner join drops any assignment
        // whose type row is missing from GCF_TIPI_CARATT.
        return conn.Query(CaratterizzazioniSql, new { idConto })
            .Select(r => CliforCaratterizzazione.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Caratterizzazione-type lookup (the editor's pick list of assignable types).</summary>
    public List<CliforCarattTipo> CaratterizzazioniTipi()
    {
        using var conn = _db.Create();
        // There are no parameters and no visibility filter: every type is returned, grouped by
        // GRUPPO.
        return conn.Query(CarattTipiSql).Select(r => CliforCarattTipo.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Indirizzi sub-tab read — this clifor's addresses (IndirizziSQL -> GCF_AIndirizzi).</summary>
    public List<CliforIndirizzo> Indirizzi(int idConto)
    {
        using var conn = _db.Create();
        // IndirizziSql is a static readonly string. The IndirizziVersions column list is fixed
        // once, when the type initializes, and stays for the life of the process.
        return conn.Query(IndirizziSql, new { idConto })
            .Select(r => CliforIndirizzo.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }

    /// <summary>Address-type lookup (the editable grid's DescrTipoIndirizzo dropdown source).</summary>
    public List<TipoIndirizzoLookup> TipiIndirizzo()
    {
        using var conn = _db.Create();
        return conn.Query(TipiIndirizzoSql).Select(r => TipoIndirizzoLookup.FromRow(((IDictionary<string, object>)r).AsDict())).ToList();
    }
}
