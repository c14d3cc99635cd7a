using Syrilio.Common;

namespace Syrilio.Organigrammi;

// Una «funzione» presente in FUNZIONI: oltre a codice e descrizione porta un identificativo,
// letto da ID_FUNZIONE.
public sealed record FunzioneDisponibile(int Id, string? Cod, string? Descr)
{
    /// <summary>
    /// Id falls back to 0 through IntOr; Cod and Descr stay nullable, as the record declares.
    /// </summary>
    public static FunzioneDisponibile FromRow(IDictionary<string, object?> r)
        => new(Cols.IntOr(r, "ID_FUNZIONE", 0), Cols.Str(r, "COD_FUNZIONE"), Cols.Str(r, "DESCR_FUNZIONE"));
}
