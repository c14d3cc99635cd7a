namespace Syrilio.Documenti;

/// <summary>Path+filename are *_ALTRI_FILE's DESCRIZIONE (the user-typed title), unlike
/// TabelleQualitaRepository's OnlyOfficeFileInfo whose title comes from RQ_FILES_ATTACH - naming
/// the ext-corrected file after the DB descrizione here is deliberate (the "full filename
/// including the .extension always shown" requirement).</summary>
public sealed record AltriFileOnlyOfficeInfo(int IdDocFile, string Ext, string Title, long Size, bool CheckedOutByMe, int IdCreatore = 0);
