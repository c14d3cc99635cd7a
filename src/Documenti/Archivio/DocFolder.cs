namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Cartella dell'archivio con i flag di permesso dell'utente. IdPadre proietta
/// DOC_CARTELLE.ID_PADRE (NULL per la radice).
/// </summary>
public sealed record DocFolder(
    int Id, int? IdPadre, string Descr, bool AutoDistrib, bool AutoDistribConfigured, bool OnlyRead,
    bool CanDistribuzione, bool CanAdmin, bool CanEdit, bool CanVerifica, bool CanVRaw, bool CanApprova,
    bool CanRev, bool CanInsert, bool CanInsertNewDocument);
