/*
 * Maps one lookup row, keyed by column name, to a record of id, code and description.
 */
namespace Syrilio.Progetti;

using Syrilio.Common;

/// <summary>
/// Funzione letta dai campi ID_FUNZIONE/COD_FUNZIONE/DESCR_FUNZIONE.
/// </summary>
public sealed record FunzioneInterfLookup(int Id, string Cod, string Descr)
{
    /// <summary>
    /// If Cols.Str returns null, the ! operator does not stop that null reaching Cod or Descr.
    /// </summary>
    public static FunzioneInterfLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_FUNZIONE"), Cols.Str(r, "COD_FUNZIONE")!,
            Cols.Str(r, "DESCR_FUNZIONE")!);
}
