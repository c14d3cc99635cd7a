/*
 * Immutable sealed records hold message data (list rows, recipients, links and attachments) with
 * no behaviour beyond record value equality.
 */
namespace Syrilio.Messaggi;

// === DTO ===

public sealed record MessaggioRow(
    int IdMessaggio, int IdMittente, string Mittente, string Oggetto,
    DateTime DataMessaggio, string Destinatari, bool Letto, bool Aperto,
    int IdFileDoc, int IdOrigineDoc, bool RichiediConferma, bool DiscussioneChiusa,
    int OpenedStatus);
public sealed record MessaggioDestinatario(
    int IdUtente, string CodUtente, string DescrUtente, string Reparto,
    string Azienda, bool Aperto, bool Online, string Ambiti);
/// <summary>
/// IdDocumento and IdCartella default to null, so callers may leave them out.
/// </summary>
public sealed record MessaggioLink(
    int IdLink, int KordApp, int IdItem, string KordDesc, string ItemDesc,
    bool CanOpen, int? IdDocumento = null, int? IdCartella = null);
/// <summary>
/// The extension is kept apart from the description.
/// </summary>
public sealed record MessaggioAllegato(int IdDocFile, string Descrizione, string Estensione);
