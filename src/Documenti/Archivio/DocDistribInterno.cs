/*
 * Immutable recipient row keyed by a required IdDipendente; every other field is nullable.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribInterno(
    int IdDipendente,
    string? Dipendente,
    string? TipoDistribuzione,
    int? Copie,
    string? Note,
    string? Email);
