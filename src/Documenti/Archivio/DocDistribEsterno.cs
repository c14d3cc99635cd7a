/*
 * Immutable recipient row keyed by a required IdConto; every other field is nullable.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribEsterno(
    int IdConto,
    string? RagioneSociale,
    string? Contatto,
    string? TipoDistribuzione,
    int? Copie,
    string? Note,
    string? Email);
