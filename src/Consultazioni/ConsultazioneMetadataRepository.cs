/*
 * Reads configuration metadata for the consultazione through Dapper: custom field definitions,
 * reference types and their custom fields, and named lookup lists mapped onto ConsultazioneLookup.
 * Each public method opens its own connection from the injected factory, runs one query, turns
 * each dynamic row into a dictionary and maps columns through the Cols helpers, falling back to 0
 * for ids and "" for names. Lookups is the entry point for lookup lists: it removes duplicate keys
 * and sends each key through a switch to a dedicated query, to one of three generic table readers,
 * or to a fixed in-memory module list. Apart from the factory and that static list, calls share no
 * state.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using static Syrilio.Evento.Domain.HiddenClass;

namespace Syrilio.Consultazioni;

/// <summary>Structure-lookup queries for the consultazione: campi personalizzati, tipi di riferimento, lookup
/// lists. Rows are read as dictionaries and mapped onto the typed DTOs.</summary>
public class ConsultazioneMetadataRepository
{
    /// <summary>
    /// The only dependency. Every method calls Create inside a using, so each query runs on its own
    /// connection, which is disposed when the method returns.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public ConsultazioneMetadataRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Campi personalizzati (CDATA) visible to the current user for the module: active sections and
    /// fields whose section is linked to an application type of the module (only the given
    /// <paramref name="subModuleId"/> type when one is passed; for module 14 only visible class ids), limited to
    /// the user's permitted sections unless <paramref name="hasDatiP"/>. Ordered by section then field;
    /// fields of unknown type are skipped.</summary>
    public virtual IReadOnlyList<CdataFieldMeta> CdataFields(int kord, int userId, bool hasDatiP, int? subModuleId = null)
    {
        // The final ToList runs before the using disposes the connection, so all rows are read
        // while it is still open. Returning a lazy sequence instead would enumerate against a
        // disposed connection.
        using var cn = _db.Create();
        // hasDatiP is sent as 1 or 0 because the SQL tests @hasDatiP = 1. A null subModuleId makes
        // the MT.ID_TIPO test pass for every type. The ClassIdVisible fragment applies only when
        // the module is 14, since for other modules the <> 14 branch is already true.
        var rows = cn.Query(
                $@"SELECT F.ID_CDATA_FLD, F.CDATA_NAME, S.CDATA_SECTION_NAME, F.CDATA_TYPE
FROM CDATA_FIELDS F
  INNER JOIN CDATA_SECTIONS S ON S.ID_CDATA_SEC = F.ID_CDATA_SEC
WHERE S.KORD_APP = @kord
  AND S.ATTIVO = 'Y'
  AND F.ATTIVO = 'Y'
  AND EXISTS (
        SELECT 1 FROM CDATA_MODULE_TYPE MT
          INNER JOIN V_MODULE_TIPI VMT ON VMT.ID_TIPO = MT.ID_TIPO
        WHERE MT.ID_CDATA_SEC = S.ID_CDATA_SEC AND VMT.KORD_APP = @kord
          AND (@subModuleId IS NULL OR MT.ID_TIPO = @subModuleId)
          AND (VMT.KORD_APP <> 14 OR {ClassIdVisible("VMT.ID_TIPO")}))
  AND (@hasDatiP = 1 OR S.ID_CDATA_SEC IN (
        SELECT P.ID_CDATA_SEC FROM CDATA_SECTIONS_PERMESSI P WHERE P.ID_UTENTE = @userId))
ORDER BY S.SEQUENZA, S.CDATA_SECTION_NAME, F.SEQUENZA, F.CDATA_NAME",
                new { kord, userId, hasDatiP = hasDatiP ? 1 : 0, subModuleId })
            .Select(r => ((IDictionary<string, object>)r).AsDict()).ToList();

        var list = new List<CdataFieldMeta>();
        foreach (var row in rows)
        {
            // The type check happens here, after the query, so the SQL ordering is kept among the
            // surviving rows. A row whose CDATA_TYPE is 19, or that comes back as the fallback 0,
            // is dropped, while type 5 is kept.
            var type = Cols.IntOr(row, "CDATA_TYPE", 0);
            if (!IsKnownCdataType(type)) continue;
            list.Add(new CdataFieldMeta(
                Id: Cols.IntOr(row, "ID_CDATA_FLD", 0),
                Name: Cols.Str(row, "CDATA_NAME") ?? "",
                SectionName: Cols.Str(row, "CDATA_SECTION_NAME") ?? "",
                Type: type));
        }
        return list;
    }

    /// <summary>
    /// Inclusive range 1–18. For example, 1 and 18 pass, and 0 and 19 fail.
    /// </summary>
    private static bool IsKnownCdataType(int t) => t >= 1 && t <= 18;

    /// <summary>Active reference types of the module, ordered by name.</summary>
    public virtual IReadOnlyList<TipoRiferimento> TipiRiferimento(int kord)
    {
        using var cn = _db.Create();
        return cn.Query(
                @"SELECT ID_EVA_REFERENCE_TYPES, REF_NAME
FROM EVA_REFERENCE_TYPES
WHERE ATTIVO = 'Y' AND MODULE_KORD_ID = @kord
ORDER BY REF_NAME", new { kord })
            .Select(r => ((IDictionary<string, object>)r).AsDict()).ToList()
            .Select(r => new TipoRiferimento(
                Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES", 0),
                Cols.Str(r, "REF_NAME") ?? "")).ToList();
    }

    /// <summary>KORD_APP of a reference type, or null when it does not exist.</summary>
    public virtual int? ReferenceTypeKord(int typeId)
    {
        using var cn = _db.Create();
        // With int? as the target, Dapper returns null both when no row matches and when KORD_APP
        // is NULL, so a caller cannot tell the two cases apart.
        return cn.QueryFirstOrDefault<int?>(
            "SELECT KORD_APP FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES = @typeId", new { typeId });
    }

    /// <summary>Active custom fields of a reference type; only types 1–7 and 16 are kept, others skipped.</summary>
    public virtual IReadOnlyList<RefCdataFieldMeta> RefCdataFields(int tipoId)
    {
        using var cn = _db.Create();
        // The type is read twice, once in the filter and once in the projection. The pattern
        // parses as (>= 1 and <= 7) or 16, so 3 and 16 pass and 8 and 0 are dropped. Rows keep
        // their SEQUENZA order.
        return cn.Query(
                @"SELECT ID_EVA_REF_CDATA, EVA_REF_CDATA_NAME, EVA_REF_CDATA_TYPE
FROM EVA_REFERENCE_CDATA
WHERE ID_EVA_REFERENCE_TYPES = @tipoId AND ATTIVO = 'Y'
ORDER BY SEQUENZA", new { tipoId = tipoId })
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Where(r => { var t = Cols.IntOr(r, "EVA_REF_CDATA_TYPE", 0); return t is >= 1 and <= 7 or 16; })
            .Select(r => new RefCdataFieldMeta(
                Cols.IntOr(r, "ID_EVA_REF_CDATA", 0), Cols.Str(r, "EVA_REF_CDATA_NAME") ?? "",
                Cols.IntOr(r, "EVA_REF_CDATA_TYPE", 0))).ToList();
    }

    /// <summary>Categorie merce, ordered by description.</summary>
    public virtual IReadOnlyList<ConsultazioneLookup> CategorieMerce()
    {
        using var cn = _db.Create();
        // No active-flag or sequence column is read, so every category is returned, sorted only by
        // description.
        return cn.Query("SELECT ID_CATEGORIA_MERCE, DESCR_CATEGORIA_MERCE FROM ART_CATEGORIE_MERCE ORDER BY DESCR_CATEGORIA_MERCE")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ConsultazioneLookup(Cols.IntOr(r, "ID_CATEGORIA_MERCE", 0), Cols.Str(r, "DESCR_CATEGORIA_MERCE") ?? "")).ToList();
    }

    /// <summary>Tipi articolo — skips the id=0 sentinel.</summary>
    public virtual IReadOnlyList<ConsultazioneLookup> TipiArticolo()
    {
        using var cn = _db.Create();
        return cn.Query(@"SELECT ID_TIPO_ARTICOLO, DESCR_TIPO_ARTICOLO
FROM ART_TIPI_ARTICOLO
WHERE ID_TIPO_ARTICOLO <> 0
ORDER BY DESCR_TIPO_ARTICOLO")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ConsultazioneLookup(Cols.IntOr(r, "ID_TIPO_ARTICOLO", 0), Cols.Str(r, "DESCR_TIPO_ARTICOLO") ?? "")).ToList();
    }

    /// <summary>Tipi promemoria filtered by the per-module flag column, when given.</summary>
    public virtual IReadOnlyList<ConsultazioneLookup> TipiPromemoria(string moduleFlag)
    {
        using var cn = _db.Create();
        // When moduleFlag is null or empty, ModuleFlagWhere adds nothing and every promemoria type
        // is returned.
        return cn.Query($@"SELECT ID_TIPO_PROMEMORIA, DESCR_TIPO_PROMEMORIA
FROM DIS_TIPI_PROMEMORIA
{ModuleFlagWhere(moduleFlag)}
ORDER BY SEQUENZA, DESCR_TIPO_PROMEMORIA")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ConsultazioneLookup(Cols.IntOr(r, "ID_TIPO_PROMEMORIA", 0), Cols.Str(r, "DESCR_TIPO_PROMEMORIA") ?? "")).ToList();
    }

    /// <summary>Stati promemoria filtered by the per-module flag column, when given.</summary>
    public virtual IReadOnlyList<ConsultazioneLookup> StatiPromemoria(string moduleFlag)
    {
        using var cn = _db.Create();
        // Same flag handling as TipiPromemoria: a non-empty moduleFlag keeps only the rows where
        // that column is 'Y'.
        return cn.Query($@"SELECT ID_STATO_PROMEMORIA, DESCR_STATO_PROMEMORIA
FROM DIS_STATI_PROMEMORIA
{ModuleFlagWhere(moduleFlag)}
ORDER BY SEQUENZA, DESCR_STATO_PROMEMORIA")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ConsultazioneLookup(Cols.IntOr(r, "ID_STATO_PROMEMORIA", 0), Cols.Str(r, "DESCR_STATO_PROMEMORIA") ?? "")).ToList();
    }

    /// <summary>Resolve the requested named lookup lists. Unknown keys are a contract error, not an empty
    /// list.</summary>
    public virtual IReadOnlyDictionary<string, IReadOnlyList<ConsultazioneLookup>> Lookups(IEnumerable<string> keys, string promemoriaModuleFlag)
    {
        // Ordinal comparison matches the Distinct below, so "categorie" and "Categorie" count as
        // two keys. The second one is then rejected by the switch as unknown.
        var result = new Dictionary<string, IReadOnlyList<ConsultazioneLookup>>(StringComparer.Ordinal);
        // Keys are resolved one by one, each with its own query. If any key is unknown, the
        // exception escapes and the lookups already built are discarded along with the dictionary.
        foreach (var key in keys.Distinct(StringComparer.Ordinal))
            result[key] = Lookup(key, promemoriaModuleFlag);
        return result;
    }

    /// <summary>
    /// The key decides which reader runs. SimpleLookup adds an Active flag and sorts by SEQUENZA,
    /// GroupedLookup adds Group and sorts by group, and PlainLookup sorts by description only.
    /// "moduli" returns the shared static list without querying.
    /// </summary>
    private IReadOnlyList<ConsultazioneLookup> Lookup(string key, string promemoriaModuleFlag) => key switch
    {
        "categorie" => CategorieMerce(),
        "tipiArticolo" => TipiArticolo(),
        "tipiPromemoria" => TipiPromemoria(promemoriaModuleFlag),
        "statiPromemoria" => StatiPromemoria(promemoriaModuleFlag),
        "tipiProgetto" => SimpleLookup("PRG_TIPI_PROGETTO", "ID_TIPO_PROGETTO", "DESCR_TIPO_PROGETTO"),
        "tipiAttivita" => SimpleLookup("PRG_TIPI_ATTIVITA", "ID_TIPO_ATTIVITA", "DESCR_TIPO_ATTIVITA"),
        "tipiCosto" => SimpleLookup("PRG_TIPI_COSTO", "ID_TIPO_COSTO", "DESCR_TIPO_COSTO"),
        "tipiRicavo" => SimpleLookup("PRG_TIPI_RICAVO", "ID_TIPO_RICAVO", "DESCR_TIPO_RICAVO"),
        "tipiFase" => SimpleLookup("PRG_TIPI_FASE", "ID_TIPO_FASE", "DESCR_TIPO_FASE"),
        "tipiDocumento" => PlainLookup("DOC_TIPI_DOCUMENTO", "ID_TIPO_DOCUMENTO", "DESCR_TIPO_DOCUMENTO"),
        "ubicazioni" => PlainLookup("DOC_UBICAZIONI", "ID_UBICAZIONE", "DESCR_UBICAZIONE"),
        "cartelle" => Cartelle(),
        "tipiTag" => GroupedLookup("DOC_TIPI_TAG", "ID_TIPO_TAG", "DESCR_TAG"),
        "tipiCaratterizzazione" => CaratterizzazioniClifor(),
        "tipiCaratterizzazionePersonale" => GroupedLookup("PER_TIPI_CARATT", "ID_TIPO_CARATT", "DESCR_CARATT"),
        "tipiCaratterizzazionePrivati" => GroupedLookup("CIT_TIPI_CARATT", "ID_TIPO_CARATT", "DESCR_CARATT"),
        "moduli" => ModuliCollegabili,
        _ => throw new InvalidOperationException($"Unknown consultazione lookup key '{key}'.")
    };

    /// <summary>
    /// Table and column names are interpolated into the SQL text, and every call in Lookup passes
    /// literal names. Inactive rows are returned too, marked through Active from the ATTIVO column.
    /// </summary>
    private IReadOnlyList<ConsultazioneLookup> SimpleLookup(string table, string idColumn, string descrColumn)
    {
        using var cn = _db.Create();
        return cn.Query($"SELECT {idColumn}, {descrColumn}, ATTIVO FROM {table} ORDER BY SEQUENZA, {descrColumn}")
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(r => new ConsultazioneLookup(
                Id: Cols.IntOr(r, idColumn, 0), Descr: Cols.Str(r, descrColumn) ?? "",
                Active: Cols.IsY(r, "ATTIVO"))).ToList();
    }

    private IReadOnlyList<ConsultazioneLookup> Cartelle()
    {
        using var cn = _db.Create();
        // ParentId is set only for a non-null ID_PADRE greater than 0. For example, ID_PADRE 12
        // gives ParentId 12, while 0 or NULL gives null, which marks a top-level folder. The list
        // is flat, ordered by name rather than by tree.
        return cn.Query("SELECT ID_CARTELLA, DESCR_CARTELLA, ID_PADRE FROM DOC_CARTELLE ORDER BY DESCR_CARTELLA")
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ConsultazioneLookup(
                Cols.IntOr(r, "ID_CARTELLA", 0), Cols.Str(r, "DESCR_CARTELLA") ?? "",
                ParentId: Cols.Integer(r, "ID_PADRE") is { } p and > 0 ? p : null)).ToList();
    }

    /// <summary>
    /// Separate name for the clienti/fornitori characterisation types. Otherwise it is the same
    /// grouped read as the personale and privati variants.
    /// </summary>
    private IReadOnlyList<ConsultazioneLookup> CaratterizzazioniClifor()
        => GroupedLookup("GCF_TIPI_CARATT", "ID_TIPO_CARATT", "DESCR_CARATT");

    /// <summary>
    /// Ordering by GRUPPO first keeps the members of each group next to each other. Group is left
    /// as whatever Cols.Str returns, with no "" fallback, unlike Descr.
    /// </summary>
    private IReadOnlyList<ConsultazioneLookup> GroupedLookup(string table, string idColumn, string descrColumn)
    {
        using var cn = _db.Create();
        return cn.Query($"SELECT {idColumn}, {descrColumn}, GRUPPO FROM {table} ORDER BY GRUPPO, {descrColumn}")
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(r => new ConsultazioneLookup(
                Id: Cols.IntOr(r, idColumn, 0), Descr: Cols.Str(r, descrColumn) ?? "",
                Group: Cols.Str(r, "GRUPPO"))).ToList();
    }

    /// <summary>
    /// Reads only id and description, with no ATTIVO or SEQUENZA, so the entries carry no Active
    /// flag and are sorted alphabetically.
    /// </summary>
    private IReadOnlyList<ConsultazioneLookup> PlainLookup(string table, string idColumn, string descrColumn)
    {
        using var cn = _db.Create();
        return cn.Query($"SELECT {idColumn}, {descrColumn} FROM {table} ORDER BY {descrColumn}")
            .Select(r => ((IDictionary<string, object>)r).AsDict()).Select(r => new ConsultazioneLookup(
                Id: Cols.IntOr(r, idColumn, 0), Descr: Cols.Str(r, descrColumn) ?? "")).ToList();
    }

    /// <summary>
    /// The flag becomes a bracketed column name with each ] doubled. For example, "A]B" gives WHERE
    /// [A]]B] = 'Y'.
    /// </summary>
    private static string ModuleFlagWhere(string moduleFlag)
        => string.IsNullOrEmpty(moduleFlag) ? "" : $"WHERE [{moduleFlag.Replace("]", "]]")}] = 'Y'";

    /// <summary>
    /// Static and built once, so every "moduli" request returns this same list instance. The ids
    /// are given in the declared order, not sorted by id.
    /// </summary>
    private static readonly IReadOnlyList<ConsultazioneLookup> ModuliCollegabili = new List<ConsultazioneLookup>
    {
        new(4, "Articoli"),
        new(5, "Clienti e Fornitori"),
        new(6, "Funzioni"),
        new(22, "Infrastrutture e strumenti"),
        new(7, "Personale"),
        new(38, "Progetti"),
        new(46, "Privati")
    };
}
