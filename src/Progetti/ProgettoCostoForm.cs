/*
 * Carries the input fields of one project cost row, as checked by ProgettoCostiRules.
 */
namespace Syrilio.Progetti;

public sealed record ProgettoCostoForm(
    int? IdTipoCosto,
    DateTime? Data,
    string? DescrCosto,
    string CodUm,
    decimal Qta,
    decimal Prezzo,
    int? IdArticolo,
    int? IdDipendente,
    int? IdFase);
