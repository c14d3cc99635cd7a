namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Tipologia di documento archiviabile.
/// </summary>
public sealed record DocTipoDocumento(
    string Descrizione,
    string? Supporto,
    /// <summary>True = documento di tipo file fisico.</summary>
    bool GestioneFile,
    /// <summary>Numero di fasi di verifica.</summary>
    int? NroVerifiche,
    /// <summary>Questa tipologia richiede la fase di Approvazione oltre alla Verifica.</summary>
    bool VerificaEApprova,
    /// <summary>Supporta più soggetti che effettuano la verifica.</summary>
    bool MultiVerifica,
    /// <summary>
    /// Lista di distribuzione associata alla tipologia.
    /// </summary>
    string? ListaDistribuzione);
