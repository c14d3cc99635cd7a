namespace Syrilio.Documenti;

/// <summary>All DB-resolved inputs the filler needs for one schedone generation (role LOAD(+EXECUTE TAGS_PROG) → then filler).
/// Gathered by the DB load pass (DocTagLoader/DocTagProgRunner/Documenti_get_Logo_Tags_File/GetExistingTagFileId); the filler itself is DB-free.</summary>
public sealed record DocSubstitutionData(
    DocTagContext Ctx,
    int IdDocumento,                 // the controlled document being filled (audit source for the Confirm generation)
    int SourceFileId,                // the uploaded source file
    string? SourceExt,               // source file extension
    bool AutoSubstitute,             // Controlled_Document.AUTO_SOSTITUZIONE
    int ExistingTagFileId,           // >0 = auto ran: Confirm=Yes adds a version of that file (named row); 0 = create new
    byte[]? LogoBytes,               // from Documenti_get_Logo_Tags_File (null when no logo file)
    string? LogoExt);                // logo file extension w/o dot (null when no logo file)
