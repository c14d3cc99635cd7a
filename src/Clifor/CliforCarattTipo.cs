using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// One <c>TAB_TIPI_CARATT</c> row — a classification family of the clifor
/// caratterizzazioni. <see cref="Gruppo"/> names the group the row belongs to
/// and may be <c>null</c>.
/// </summary>
public sealed record CliforCarattTipo(int Id, string Descr, string? Gruppo)
{
    /// <summary>
    /// GRUPPO may be absent and stays null.
    /// </summary>
    public static CliforCarattTipo FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_CARATT"),
            Cols.Str(r, "DESCR_CARATT")!, Cols.Str(r, "GRUPPO"));
}

/// <summary>
/// One <c>TAB_CARATT</c> row — a classification instance of a
/// <see cref="CliforCarattTipo"/>.
/// </summary>
public sealed record CliforCaratterizzazione(int Id, int IdTipoCaratt, string Descr, string? Gruppo)
{
    /// <summary>
    /// ID_TIPO_CARATT links this value to its CliforCarattTipo family.
    /// </summary>
    public static CliforCaratterizzazione FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_CARATTERIZZAZIONE"),
            Cols.IntOr(r, "ID_TIPO_CARATT"),
            Cols.Str(r, "DESCR_CARATT")!, Cols.Str(r, "GRUPPO"));
}
