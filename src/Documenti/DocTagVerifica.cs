/*
 * Holds one verification: the verifier's name and date, either possibly null.
 */
namespace Syrilio.Documenti;

public sealed record DocTagVerifica(string? Verificatore, DateTime? Data);
