/*
 * Turns a raw row dictionary into an immutable phase-participant record, reading the columns
 * through the Cols and ProgettiCols helpers and computing CostoTotale once, at construction.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Interfaccia di una fase (S_CURRICULUM_ATTIVITA_DETTAGLI). <c>CostoTotale = Round2(OrePreviste × CostoOrario)</c>
/// calcolato in <c>FromRow</c>. <c>Version</c>: <c>rowversion_text</c>.
/// </summary>
public sealed record FaseInterfaccia(
    int IdFase, int IdInterf, int Sequenza, string Interfaccia, string DescrTipoInterf,
    decimal OrePreviste, decimal CostoOrario, decimal CostoTotale, string Note)
{
    /// <summary>
    /// FromRow never sets Version, so a caller that needs it must add it with an object initializer
    /// or `with`.
    /// </summary>
    public string? Version { get; init; }

    public static FaseInterfaccia FromRow(IDictionary<string, object?> r)
    {
        // CostoTotale is not recomputed later, so a `with` copy that changes OrePreviste or
        // CostoOrario keeps the old total.
        var orePreviste = ProgettiCols.Dec(r, "ORE_PREVISTE");
        // The hourly rate comes from the COSTO_PREVISTO column.
        var costoOrario = ProgettiCols.Dec(r, "COSTO_PREVISTO");
        return new FaseInterfaccia(
            IdFase: Cols.IntOr(r, "ID_FASE"),
            IdInterf: Cols.IntOr(r, "ID_INTERF"),
            Sequenza: Cols.IntOr(r, "SEQUENZA"),
            Interfaccia: Cols.Str(r, "DESCR_INTERFACCIA"),
            DescrTipoInterf: Cols.Str(r, "DESCR_TIPO_INTERF"),
            OrePreviste: orePreviste,
            CostoOrario: costoOrario,
            CostoTotale: ProgettiCols.Round2(orePreviste * costoOrario),
            Note: Cols.Str(r, "NOTE"));
    }
}
