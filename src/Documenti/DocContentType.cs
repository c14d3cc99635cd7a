using Microsoft.AspNetCore.StaticFiles;

namespace Syrilio.Documenti;

/// <summary>
/// Content type of a served document by its file name, and whether a browser shows it inline
/// (PDF, plain text and common images); everything else is sent as an attachment.
/// </summary>
public static class DocContentType
{
    private static readonly FileExtensionContentTypeProvider Provider = new();

    private static readonly HashSet<string> Previewable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };

    public static string ForFileName(string? fileName) =>
        Provider.TryGetContentType(fileName ?? "", out var type) ? type : "application/octet-stream";

    public static bool IsBrowserPreviewable(string? fileName) =>
        Previewable.Contains(Path.GetExtension(fileName ?? ""));
}
