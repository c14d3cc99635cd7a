/*
 * Immutable record pairing an IdProgetto integer with a CodFase string.
 */
namespace Syrilio.Progetti;

public sealed record RiesameFaseRow(int IdProgetto, string CodFase);
