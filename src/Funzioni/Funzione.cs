using Syrilio.Common;
using System.Collections.Generic;

namespace Syrilio.Funzioni;

/// <summary>
/// Funzione presente nell'organizzazione.
/// </summary>
public sealed record Funzione(
    int    Id,
    string Cod,
    string Descr,
    bool   Attiva)
{
    /// <summary>Factory standard a partire da una riga raw.</summary>
    public static Funzione FromRow(IDictionary<string, object?> r) => new(
        Id:     Cols.IntOr(r, "ID_FUNZIONE", 0),
        Cod:    Cols.Str(r, "COD_FUNZIONE"),
        Descr:  Cols.Str(r, "DESCR_FUNZIONE"),
        Attiva: Cols.IsY(r, "ATTIVA"));
}
