/*
 * Immutable record for one document distribution, where revision, date, sender and note may be
 * null.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribuzione(
    int IdDistribuzione,
    int? NroRevisione,
    DateTime? DataDistribuzione,
    string? DistribuitoDa,
    string? Note,
    bool Distribuita);
