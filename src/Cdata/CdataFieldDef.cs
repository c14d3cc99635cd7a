/*
 * Loads the extra-data field definitions of one application area and pairs each parsed definition
 * with its raw CMB_VALUE text. Rows come from fields joined to their sections, are turned into
 * column dictionaries, and are indexed by field id for lookup.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cdata;

/// <summary>
/// Definizione generica di un campo data aggiuntiva (CDATA_FIELDS +
/// CMB_VALUE): NON specializzata per un elenco fisso, così funziona per
/// tutti gli ambiti.
/// </summary>
public sealed record CdataFieldDef(
    CdataDef Def,
    /// <summary>Valore di CMB_VALUE (null se assente).</summary>
    string? CmbValue)
{
    /// <summary>Nome del campo senza spazi iniziali e finali (stringa vuota se assente).</summary>
    public string Name => (Def.Name ?? string.Empty).Trim();

    /// <summary>
    /// activeOnly is sent as 1 or 0, so with 0 the ATTIVO='Y' test is skipped and inactive fields
    /// are returned as well. ToDictionary throws if two rows yield the same FieldId.
    /// </summary>
    public static IReadOnlyDictionary<int, CdataFieldDef> Load(IDbConnection conn, IDbTransaction? tx,
        int kordApp, bool activeOnly) =>
        conn.Query(@"SELECT f.ID_CDATA_FLD,f.CDATA_NAME,f.CDATA_TYPE,f.OBBLIGATORIO,f.SOLO_LETTURA,f.MIN_VALUE,f.MAX_VALUE,f.CMB_VALUE
                FROM CDATA_FIELDS f JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC=f.ID_CDATA_SEC
                WHERE s.KORD_APP=@kordApp AND (@activeOnly=0 OR f.ATTIVO='Y')",
            new { kordApp, activeOnly = activeOnly ? 1 : 0 }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(r => new CdataFieldDef(CdataDef.FromRow(r), Cols.Str(r, "CMB_VALUE")))
            .ToDictionary(f => f.Def.FieldId);
}
