namespace Syrilio.Clifor;

using Syrilio.Common;

/// <summary>Riga di TAB_TIPI_INDIRIZZI, per la combo del form dettaglio.</summary>
public sealed record TipoIndirizzoLookup(int Id, string? Descr)
{
    /// <summary>
    /// Uses the same column names as the address-type fields of CliforIndirizzo.
    /// </summary>
    public static TipoIndirizzoLookup FromRow(IDictionary<string, object?> r) => new(
        Id:    Cols.IntOr(r, "ID_TIPO_INDIRIZZO"),
        Descr: Cols.Str(r, "DESCR_TIPO_INDIRIZZO"));
}
