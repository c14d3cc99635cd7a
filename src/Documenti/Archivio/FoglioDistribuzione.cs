namespace Syrilio.Documenti.Archivio;

/// <summary>Intestazione del foglio di distribuzione.</summary>
public sealed record FoglioHeader(
    string Codice,
    string Descrizione,
    int?   NroRevisione,
    DateTime? DataApprovazione,
    DateTime? DataDistribuzione);

/// <summary>Foglio di distribuzione per ciascuna revisione di un documento.</summary>
public sealed record FoglioDistribuzione(FoglioHeader Header, DocDistribDestinatari Destinatari);
