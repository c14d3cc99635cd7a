/*
 * Holds a Status plus Destinatari and Documenti counts, which default to zero when omitted.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribRapidaResult(
    DocDistribRapidaStatus Status,
    int Destinatari = 0,
    int Documenti = 0);
