namespace Syrilio.Documenti.Archivio;

/// <summary>A document listed in a folder-delete preview (PK ID_DOCUMENTO).</summary>
public sealed record DocFolderDeleteDocument(
    int IdDocumento,
    string? Stato,
    string? Codice,
    string? Descrizione,
    string? TipoDocumento,
    int? NroRevisione,
    DateTime? DataApprovazione,
    DateTime? DataValidita,
    int? IdFile,
    int? FileSize,
    bool Distribuita,
    bool Estratto);

/// <summary>A project/folder row listed in a folder-delete preview.</summary>
public sealed record DocFolderDeleteProject(int IdProgetto, string Cartella, string Progetto);

/// <summary>Folder-delete preview: which documents would be removed
/// (<see cref="DocumentiEliminati"/>), which would be moved
/// (<see cref="DocumentiSpostati"/>), the related projects (<see cref="Progetti"/>)
/// and the folders being deleted (<see cref="Cartelle"/>).</summary>
public sealed record DocFolderDeletePreview(
    List<DocFolderDeleteDocument> DocumentiEliminati,
    List<DocFolderDeleteDocument> DocumentiSpostati,
    List<DocFolderDeleteProject> Progetti,
    List<int> Cartelle);

/// <summary>
/// Auth-driven UI capabilities for the documenti area.
/// </summary>
public sealed record DocCapabilities(
    bool CanExport,
    bool IsAdmin,
    string DefaultRevisionNote,
    bool CanDelete = false,
    bool LockDateOnApproval = false,
    bool CanUnapprove = false,
    bool CanPrint = false,
    bool ScopeBasedVisibility = false,
    bool AllowRevisionsWithoutFile = false,
    bool OnlyOfficeEnabled = false,
    bool CanSeeAllDistribuiti = false,
    bool ApproveRoleRequiredToImport = false);
