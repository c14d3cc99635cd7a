/*
 * Immutable records for a message: a prefilled draft with recipients flagged as selected, send
 * input that names recipients by user id, and an attachment held as a file name with its bytes.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocMessaggioDestinatario(int IdUtente, string DescrUtente, bool Selezionato);

public sealed record DocMessaggioSeed(string Oggetto, string Testo, List<DocMessaggioDestinatario> Destinatari);

public sealed record DocMessaggioSendInput(List<int> IdUtenti, string Oggetto, string Testo);

public sealed record DocMessaggioAttachment(string FileName, byte[] Content);
