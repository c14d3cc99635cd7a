using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// Attributo dati custom: configurazione letta dalla riga del campo (tipo, obbligatorietà,
/// sola lettura, limiti min/max, nome).
/// </summary>
public sealed record CdataDef(
    int FieldId,
    int TypeCode,
    bool Mandatory,
    bool ReadOnly,
    double? Min,
    double? Max,
    string? Name = null)
{
    public static CdataDef FromRow(IDictionary<string, object> r) => new(
        FieldId: Cols.IntOr(r, "ID_CDATA_FLD", 0),
        TypeCode: Cols.IntOr(r, "CDATA_TYPE", 5),
        Mandatory: Cols.IsY(r, "OBBLIGATORIO"),
        ReadOnly: Cols.IsY(r, "SOLO_LETTURA"),
        Min: ZeroAsNull(Cols.Dbl(r, "MIN_VALUE")),
        Max: ZeroAsNull(Cols.Dbl(r, "MAX_VALUE")),
        Name: Cols.Str(r, "CDATA_NAME"));

    // 0 = «nessun vincolo»
    private static double? ZeroAsNull(double? v) => (v == null || v == 0) ? null : v;

    /// <summary>
    /// Both are derived from TypeCode on every access.
    /// </summary>
    public bool Computed => CdataTypeExtensions.IsComputed(TypeCode);
    public CdataType Type => CdataTypeExtensions.FromCode(TypeCode);
}
