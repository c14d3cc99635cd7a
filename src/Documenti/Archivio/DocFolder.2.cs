namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Nodo dell'albero cartelle con i relativi flag di distribuzione e permesso.
/// </summary>
public sealed record DocFolder(
    int Id,
    int? IdPadre,
    string Descr,
    bool AutoDistrib,
    bool AutoDistribConfigured,
    bool OnlyRead,
    bool CanDistribuzione,
    bool CanAdmin,
    bool CanEdit,
    bool CanVerifica,
    bool CanVRaw,
    bool CanApprova,
    bool CanRev,
    bool CanInsert,
    bool CanInsertNewDocument);
