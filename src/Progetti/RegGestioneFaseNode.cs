/*
 * Maps one database row, keyed by column name, into an immutable node of the phase-management
 * tree, converting each column through the shared Cols helpers and turning the two dates into
 * strings with IsoDateTime.FromDbValue.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Riga di REG_GESTIONE_FASE_TREE: nodo dell'albero della gestione fase.
/// Porta soltanto i dati della fase e il responsabile.
/// </summary>
public sealed record RegGestioneFaseNode(
    string Tipo,
    string Chiave,
    string Padre,
    int IdProgetto,
    int? IdFase,
    string? Descrizione,
    string? CodFase,
    string? Riesame,
    int? Sequenza,
    string? DataInizio,
    string? DataFine,
    int? IdResponsabile)
{
    /// <summary>
    /// TIPO, CHIAVE and PADRE are taken as non-null, but the ! only silences the compiler, so a
    /// null still gets stored. IdProgetto falls back to 0 when it has no value, and the other
    /// columns stay null. The dates are read with TryGetValue, so a missing key passes null to
    /// FromDbValue instead of throwing.
    /// </summary>
    public static RegGestioneFaseNode FromRow(IDictionary<string, object?> r) =>
        new(
            Tipo: Cols.Str(r, "TIPO")!,
            Chiave: Cols.Str(r, "CHIAVE")!,
            Padre: Cols.Str(r, "PADRE")!,
            IdProgetto: Cols.IntOr(r, "ID_PROGETTO", 0),
            IdFase: Cols.Integer(r, "ID_FASE"),
            Descrizione: Cols.Str(r, "DESCRIZIONE"),
            CodFase: Cols.Str(r, "COD_FASE"),
            Riesame: Cols.Str(r, "RIESAME"),
            Sequenza: Cols.Integer(r, "SEQUENZA"),
            DataInizio: IsoDateTime.FromDbValue(
                r.TryGetValue("DATA_INIZIO", out var diVal) ? diVal : null),
            DataFine: IsoDateTime.FromDbValue(
                r.TryGetValue("DATA_FINE", out var dfVal) ? dfVal : null),
            IdResponsabile: Cols.Integer(r, "ID_RESPONSABILE"));
}
