using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// Tipo di conto clifor, condiviso da lista ed editor (etichetta + flag dati custom).
/// </summary>
public sealed record TipoConto(int Id, string Descr, bool ShowCustomData)
{
    /// <summary>
    /// The row must carry ID_TIPI_CLIFOR, DESCR_TIPO_CONTO and SHOW_CUSTOMDATA.
    /// </summary>
    public static TipoConto FromRow(IDictionary<string, object> r) => new(
        Id: Cols.IntOr(r, "ID_TIPI_CLIFOR"),
        Descr: Cols.Str(r, "DESCR_TIPO_CONTO"),
        ShowCustomData: Cols.IsY(r, "SHOW_CUSTOMDATA"));
}
