/*
 * Immutable record pairing From, To and Nome, with Fallita defaulting to false.
 */
namespace Syrilio.Api.Documenti.OnlyOffice;

public sealed record DocConversionResult(string From, string To, string Nome, bool Fallita = false);
