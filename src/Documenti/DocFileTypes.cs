using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Upload type check against the DOC_TIPI_FILE allow-list (DocumentiRepository.AllowedUploadExtensions:
/// lowercase, dot-less extensions). A file name whose extension is not listed is refused.
/// </summary>
public static class DocFileTypes
{
    /// <summary>The extensions (lowercase, dot-less, once each) of the names that the list does not allow.</summary>
    public static IReadOnlyList<string> Unmanaged(IEnumerable<string> allowed, IEnumerable<string> fileNames)
    {
        var set = new HashSet<string>(allowed.Select(e => e.Trim().TrimStart('.').ToLowerInvariant()));
        return fileNames
            .Select(n => Path.GetExtension(n ?? "").TrimStart('.').ToLowerInvariant())
            .Where(e => !set.Contains(e))
            .Distinct()
            .ToList();
    }

    public static string Message(IReadOnlyList<string> extensions) =>
        "Tipo di file non gestito: " + string.Join(", ", extensions.Select(e => e.Length == 0 ? "(senza estensione)" : "." + e));

    public static string Message(string? extension) =>
        Message(new[] { (extension ?? "").Trim().TrimStart('.').ToLowerInvariant() });

    /// <summary>Throws a validation error on "file" when any name has an extension the list does not allow.</summary>
    public static void Ensure(IEnumerable<string> allowed, IEnumerable<string> fileNames)
    {
        var unmanaged = Unmanaged(allowed, fileNames);
        if (unmanaged.Count > 0) throw ApiException.Validation("file", Message(unmanaged));
    }
}
