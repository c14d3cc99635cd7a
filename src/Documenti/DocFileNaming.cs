namespace Syrilio.Documenti;

/// <summary>
/// Attachment-name rule (description + stored extension): where the extension belongs in the controlled filename.
///  - already ends in .ext → unchanged;
///  - name carries a KNOWN file-extension dot (recutils "file content" suffix e.g. ".odt" on the Archivio base name) → replace it;
///  - any other real filename extension the user wrote (e.g. ".pdf" on an .odt attachment) → keep it, += .ext
///    (Visualizza sends the controlled name as Content-Disposition filename and the client derives the file type);
///  - no extension at all → append ".ext" (keeps e.g. "Polveri fini.doc" typed as just "Polveri fini" from rendering
///    as an extensionless opaque blob).
/// </summary>
public static class DocFileNaming
{
    // Conservative known-file-extension set: only these dots signal "part of the Archivio content suffix".
    private static readonly HashSet<string> KnownFileExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "doc","docx","docm","dot","dotx","odt","ott","rtf","txt","html","htm",
        "xls","xlsx","xlsm","xlsb","xlt","xltx","ods","csv",
        "ppt","pptx","pptm","pps","ppsx","odp",
    };

    public static string EnsureExtension(string name, string? ext)
    {
        // The leading dot is optional, so ".pdf" and "pdf" act alike. A null or empty ext returns
        // the name unchanged.
        string e = (ext ?? "").TrimStart('.');
        if (e.Length == 0) return name;
        // Case-insensitive: "Report.PDF" with "pdf" stays as it is.
        if (name.EndsWith("." + e, StringComparison.OrdinalIgnoreCase))
            return name;                                        // already the stored type
        int dot = name.LastIndexOf('.');
        // dot > 0 keeps a name like ".odt" from being cut to nothing. "Verbale.doc" with "pdf"
        // becomes "Verbale.pdf", while "Verbale.v2" becomes "Verbale.v2.pdf".
        if (dot > 0 && KnownFileExts.Contains(name[(dot + 1)..]))
            name = name[..dot];                                 // replace recutils content suffix
        return name + "." + e;                                  // append (also for a real extra file extension)
    }
}
