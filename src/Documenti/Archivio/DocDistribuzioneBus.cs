/*
 * Immutable records for an email draft: a read-only recipient list, each recipient a name and
 * email, plus text fields, a revision id and an attachment name.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribuzioneEmailRecipient(string Nome, string Email);

public sealed record DocDistribuzioneEmailDraft(
    IReadOnlyList<DocDistribuzioneEmailRecipient> Destinatari,
    string Oggetto,
    string Testo,
    int IdRevisione,
    string NomeAllegato
);
