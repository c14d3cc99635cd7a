/*
 * Builds three lookup records from row dictionaries keyed by column name: responsible users,
 * interface types and requirement types, each read through the Cols helpers.
 */
namespace Syrilio.Progetti;

using Syrilio.Common;

/// <summary>
/// Responsabile letto dai campi
/// ID_UTENTE/DESCR_UTENTE/DESCR_REPARTO/DESCRIPTION.
/// </summary>
public sealed record ResponsabileLookup(int Id, string Descr, string? Reparto, string? Organizzazione)
{
    /// <summary>
    /// Reparto and Organizzazione stay nullable, so only Descr gets the ! assertion; Organizzazione
    /// comes from the DESCRIPTION column.
    /// </summary>
    public static ResponsabileLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_UTENTE"), Cols.Str(r, "DESCR_UTENTE")!,
            Cols.Str(r, "DESCR_REPARTO"), Cols.Str(r, "DESCRIPTION"));
}

/// <summary>Tipo di interfaccia con i relativi flag.</summary>
public sealed record TipoInterfLookup(
    int Id, string Descr, bool Funzione, bool Dipendente, bool Cliente, bool Fornitore, bool Attivo)
{
    /// <summary>
    /// Each flag is read by Cols.IsY from its own column, passed in the record's parameter order.
    /// </summary>
    public static TipoInterfLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_INTERF"), Cols.Str(r, "DESCR_TIPO_INTERF")!,
            Cols.IsY(r, "FUNZIONE"), Cols.IsY(r, "DIPENDENTE"), Cols.IsY(r, "CLIENTE"),
            Cols.IsY(r, "FORNITORE"), Cols.IsY(r, "ATTIVO"));
}

/// <summary>Tipo di requisito.</summary>
public sealed record TipoRequisitoLookup(int Id, string Descr, bool Attivo)
{
    /// <summary>
    /// ATTIVO is read the same way as in TipoInterfLookup.
    /// </summary>
    public static TipoRequisitoLookup FromRow(IDictionary<string, object?> r) =>
        new(Cols.IntOr(r, "ID_TIPO_REQUISITO"), Cols.Str(r, "DESCR_TIPO_REQUISITO")!,
            Cols.IsY(r, "ATTIVO"));
}
