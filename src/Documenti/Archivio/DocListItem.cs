namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Una riga della griglia Archivio: proiezione scalare
/// dei campi visualizzati.
/// </summary>
public sealed record DocListItem(
    int IdDocumento,
    string Codice,
    string Descrizione,
    string Tipo,
    string Stato,
    int? NroRevisione,
    DateTime? DataApprovazione,
    DateTime? DataValidita,
    string Estensione,
    bool InModifica,
    bool EstrattoDaMe,
    bool Distribuito,
    bool DistribuitoAMe,
    string ContenutoSintetico,
    bool Modificabile,
    bool FilePubblico,
    bool GestioneFile,
    int? FileSize);
