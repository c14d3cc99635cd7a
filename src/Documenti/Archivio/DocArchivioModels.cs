namespace Syrilio.Documenti.Archivio;

/// <summary>Documento semplice (per checkout / identifica).</summary>
public record DocSemplice(int Id, string NomeFile, string Estensione,
    int IdStato, string StatoLabel, int Anno, int NroArchivio, int NroStampati,
    string Autore, string AutoreUltimaMod, DateTime? DataUltimaMod,
    int IdProc, string NomeProc,
    int IdLista, int IdTipo, int IdStruttura, bool DistPersonale, bool Distribuire,
    string? NomeClasse = null);

/// <summary>Riga dell'archivio con stato calcolato runtime.</summary>
public record DocArchivio(
    int IdDoc, string NomeFile, string CodiceIdentificativo, string Estensione,
    int Anno, int NroArchivio, int IdStato, string? DescrStato,
    // JOIN REVISIONE
    int? IdRevisione, int? NroRevisione, DateTime? DataCreazione, string? Redattore,
    string? Approvatori, DateTime? DataApprovazione, DateTime? DataValidita,
    string? Note, string? Ubicazione, DateTime? DataConservazione,
    int? CountVerifiche, int? StatusVerifiche,
    // JOIN DOC_FILE
    int? IdDocFile, int? FileSize,
    string? AutoreUltimaModifica, DateTime? DataUltimaModifica, bool FilePubblico,
    // Stato calcolato
    int StatoDerivato);

/// <summary>Revisione di un documento.</summary>
public sealed record DocRevisione(
    int IdRevisione, int NroRevisione, DateTime? DataCreazione,
    string? Redattore, string? Approvatore, DateTime? DataApprovazione,
    DateTime? DataValidita, DateTime? DataConservazione, string? Note, string? Ubicazione,
    int IdUbicazione, int StatoDerivato, string? StatoLabel,
    int CountVerifiche, int NroVerifiche, bool VerificaEApprova,
    int NroDistrib, bool Distribuita,
    int? IdDocFile, string? Estensione, int? FileSize, string? AutoreUltimaModifica,
    DateTime? DataUltimaModifica, bool FilePubblico,
    int? IdFileAlt, string? EstensioneFileAlt, string? RedattoreFileAlt, DateTime? DataInsFileAlt,
    bool DistribuitoAMe, int IdUtenteEstr, bool Modificabile,
    bool GestioneFile, int IdListaDistrib,
    bool UseRolesMultiVer, bool VerificatoDaMe, bool AutoSubstitute, bool CheckedOutOnlyOffice,
    string? FileInModificaDa = null,
    DateTime? DataEstrazione = null);
