/*
 * Immutable records bundling subject, text, recipient ids, links and attachments with a source
 * message id.
 */
namespace Syrilio.Messaggi;

public sealed record ReplySeed(
    string Oggetto,
    string Testo,
    IReadOnlyList<int> Destinatari,
    IReadOnlyList<MessaggioLinkRequest> Links,
    IReadOnlyList<MessaggioAllegato> Allegati,
    int MessaggioOrigineId,
    IReadOnlyList<ReplySeedRecipient> DestinatariInfo);

/// <summary>
/// Pairs a user id with its description.
/// </summary>
public sealed record ReplySeedRecipient(int IdUtente, string Descr);
