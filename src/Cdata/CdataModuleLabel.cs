/*
 * Resolves an integer record type code to a descriptor of SQL fragments and uses it to fetch one
 * record's display label. The fragments are a source table or join, an id column, a label
 * expression, an active filter, a visibility alias and optional picker overrides. Static lookups
 * translate between type code, kind string and KordApp. Label calls DecodeSql, which builds the
 * query (masking the label for the evento KordApp and appending a visibility clause when a context
 * is given), then runs it through Dapper and trims the first row's value.
 */
using System.Collections.ObjectModel;
using Dapper;
using Syrilio.Common.Visibility;
using Syrilio.Config;

namespace Syrilio.Cdata;

public sealed class CdataModuleLabel
{
    /// <summary>
    /// Serves both as the evento descriptor's KordApp and as the test in DecodeSql that selects the
    /// masked label; it is not a Map key, since Map key 14 is progetto.
    /// </summary>
    private const int EventiKord = 14;

    /// <summary>
    /// Each Picker* field is optional and falls back to its base counterpart through the properties
    /// below.
    /// </summary>
    public sealed record Descriptor(
        string Kind,
        int KordApp,
        string FromSql,
        string IdCol,
        string LabelExpr,
        string? ActiveWhere = null,
        string? VisibilityAlias = null,
        string? PickerFromSql = null,
        string? PickerIdCol = null,
        string? PickerLabelExpr = null,
        string? PickerActiveWhere = null,
        string? PickerVisibilityAlias = null)
    {

        /// <summary>
        /// With a plain table source the table name itself is the alias; join sources pass an
        /// explicit alias such as "e" or "pa".
        /// </summary>
        public string VisAlias => VisibilityAlias ?? FromSql;

        public string PickFrom => PickerFromSql ?? FromSql;
        public string PickId => PickerIdCol ?? IdCol;
        public string PickLabel => PickerLabelExpr ?? LabelExpr;
        public string? PickWhere => PickerActiveWhere ?? ActiveWhere;
        /// <summary>
        /// Falls back twice. Code 18 yields "V", while code 11 has no picker alias and yields
        /// VisAlias "e".
        /// </summary>
        public string PickVisAlias => PickerVisibilityAlias ?? VisAlias;
    }

    /// <summary>
    /// Keys are record type codes, not KordApp values; 16 is absent, so lookups for it return null.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Descriptor> Map =
        new ReadOnlyDictionary<int, Descriptor>(new Dictionary<int, Descriptor>
        {
            [8] = new("articolo", 4, "ART_ANAGRAFICA", "ID_ARTICOLO",
                "LTRIM(RTRIM(ISNULL(COD_ARTICOLO, '') + ' ' + ISNULL(DESCR_ARTICOLO, '')))",
                "STATO = 'A' AND INTERNAL_EXTERNAL = 1"),
            [9] = new("clifor", 5, "GCF_ANAGRAFICA", "ID_CONTO",
                "RAGIONE_SOCIALE",
                "STATO_CONTO <> 'C'"),
            [10] = new("contatto", 5,
                "GCF_CONTATTI c LEFT JOIN GCF_ANAGRAFICA a ON a.ID_CONTO = c.ID_CONTO",
                "c.ID_CONTATTO",
                "LTRIM(RTRIM(ISNULL(c.COGNOME, '') + ' ' + ISNULL(c.NOME, '') + ' - ' + ISNULL(a.RAGIONE_SOCIALE, '')))",
                "c.ATTIVO = 'Y'", "a"),
            [11] = new("evento", EventiKord,
                "EVA_TESTATA_EVENTO e JOIN EVA_CLASSI_EVENTO c ON e.ID_CLASSE = c.ID_CLASSE",
                "e.ID_EVENTO",
                "LTRIM(RTRIM(ISNULL(e.NRO_EVENTO, '') + ' - ' + ISNULL(c.DESCR_CLASSE, '')))",
                "e.ID_STATO_EVENTO < 9", "e",
                "EVA_TESTATA_EVENTO e INNER JOIN EVA_CLASSI_EVENTO c ON c.ID_CLASSE = e.ID_CLASSE " +
                "INNER JOIN EVA_AMBITI_EVENTO a ON a.ID_AMBITO = e.ID_AMBITO " +
                "INNER JOIN EVA_TIPOLOGIE_EVENTO t ON t.ID_TIPOLOGIA = e.ID_TIPOLOGIA " +
                "INNER JOIN EVA_STATI_EVENTO s ON s.ID_STATO_EVENTO = e.ID_STATO_EVENTO"),
            [12] = new("altraAnagrafica", 22, "CES_ANAGRAFICA", "ID_CESPITE",
                "LTRIM(RTRIM(ISNULL(COD_CESPITE, '') + ' ' + ISNULL(DESCR_CESPITE, '')))",
                "ID_STATO_CESPITE < 9"),
            [13] = new("personale", 7,
                "PER_ANAGRAFICA pa JOIN V_UTENTI_DIPENDENTI v ON pa.ID_DIPENDENTE = v.ID_DIPENDENTE",
                "pa.ID_DIPENDENTE",
                "v.DESCR_DIPENDENTE",
                "pa.STATO <> '3' AND pa.STATO <> '2'", "pa"),
            [14] = new("progetto", 38, "PRG_PROGETTI", "ID_PROGETTO",
                "LTRIM(RTRIM(ISNULL(COD_PROGETTO, '') + ' ' + ISNULL(DESCR_PROGETTO, '')))",
                "(DATA_FINE IS NULL OR DATA_FINE = '')"),
            [15] = new("funzione", 6, "MSQ_FUNZIONI", "ID_FUNZIONE",
                "LTRIM(RTRIM(ISNULL(COD_FUNZIONE, '') + ' ' + ISNULL(DESCR_FUNZIONE, '')))"),
            [17] = new("privato", 46, "CIT_ANAGRAFICA", "ID_CITTADINI",
                "LTRIM(RTRIM(ISNULL(NOME, '') + ' ' + ISNULL(COGNOME, '')))",
                "STATO <> '2'"),
            [18] = new("documento", 12, "DOC_DOCUMENTI D", "D.ID_DOCUMENTO",
                "LTRIM(RTRIM(ISNULL(D.COD_DOCUMENTO, '') + ' ' + ISNULL(D.DESCR_DOCUMENTO, '')))",
                null, "D",
                "V_DOC_REVISIONI_VALIDE V", "V.ID_DOCUMENTO",
                "LTRIM(RTRIM(ISNULL(V.COD_DOCUMENTO, '') + ' ' + ISNULL(V.DESCR_DOCUMENTO, '')))",
                "ISNULL(V.STATO_DOC, '') <> 'O'", "V"),
        });

    /// <summary>
    /// Clifor (9) and contatto (10) share KordApp 5, and ToDictionary throws on duplicate keys.
    /// Excluding contatto keeps 5 mapped to 9.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> RecordTypeCodeByKord =
        Map.Where(kv => kv.Value.Kind != "contatto").ToDictionary(kv => kv.Value.KordApp, kv => kv.Key);

    private readonly IDbConnectionFactory _db;

    public CdataModuleLabel(IDbConnectionFactory db) => _db = db;

    public static Descriptor? DescriptorFor(int typeCode) =>
        Map.TryGetValue(typeCode, out var d) ? d : null;

    /// <summary>
    /// For example, 5 gives 9 and 14 gives 11; a KordApp not in Map gives null.
    /// </summary>
    public static int? TypeCodeForTargetKord(int kordApp) =>
        RecordTypeCodeByKord.TryGetValue(kordApp, out var code) ? code : null;

    /// <summary>
    /// Matching is case-sensitive, and every Kind in Map is distinct, so at most one descriptor
    /// matches.
    /// </summary>
    public static Descriptor? DescriptorForKind(string kind) =>
        Map.Values.FirstOrDefault(d => d.Kind == kind);

    public static string? KindOf(int typeCode) =>
        Map.TryGetValue(typeCode, out var d) ? d.Kind : null;

    /// <summary>
    /// The cast to int? makes an unknown kind yield null rather than the default 0.
    /// </summary>
    public static int? TypeCodeOfKind(string kind) =>
        Map.Where(kv => kv.Value.Kind == kind).Select(kv => (int?)kv.Key).FirstOrDefault();

    public static string? DecodeSql(int typeCode, VisibilityContext? ctx = null)
    {
        var d = DescriptorFor(typeCode);
        if (d == null)
        {
            return null;
        }
        // Only the evento descriptor takes this branch, passing alias "e" and its label expression
        // to the masking helper.
        var label = d.KordApp == EventiKord
            ? Syrilio.Evento.Domain.HiddenClass.MaskedEventoLabel(d.VisAlias, d.LabelExpr)
            : d.LabelExpr;
        // The label column is aliased L because Label reads row.L; FromSql, IdCol and LabelExpr
        // are spliced in as raw SQL, and the id and the visibility values are passed as parameters.
        return $"SELECT {label} AS L FROM {d.FromSql} WHERE {d.IdCol} = @id"
            + (ctx == null ? "" : ModuleVisibility.AndWhere(d.KordApp, d.VisAlias, ctx));
    }

    /// <summary>
    /// Returns null for an unknown type code, for no matching row, or for a NULL label.
    /// </summary>
    public string? Label(int typeCode, int id, VisibilityContext? ctx = null)
    {
        var sql = DecodeSql(typeCode, ctx);
        if (sql == null)
        {
            return null;
        }
        using var conn = _db.Create();
        // With a context the id is merged into its visibility parameters. Without one, or if
        // ParametersWith yields null, only the id is sent.
        var rows = conn.Query(sql, ctx?.ParametersWith(new { id }) ?? (object)new { id }).ToList();
        if (rows.Count == 0)
        {
            return null;
        }
        // Only the first row is read; any further rows are ignored.
        dynamic row = rows[0];
        var val = (object?)row.L;
        return val == null || val is DBNull ? null : val.ToString()?.Trim();
    }
}
