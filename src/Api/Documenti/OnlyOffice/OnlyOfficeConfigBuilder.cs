using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Documenti.OnlyOffice;

/// <summary>
/// Editor configuration handed to the OnlyOffice Document Server api.js (document, documentType,
/// editorConfig, type) and the document keys it caches conversions and sessions under.
/// </summary>
public static class OnlyOfficeConfigBuilder
{
    private static readonly HashSet<string> Word = new(StringComparer.OrdinalIgnoreCase)
        { "doc", "docx", "docm", "dot", "dotx", "dotm", "odt", "ott", "rtf", "txt", "html", "htm", "pdf" };
    private static readonly HashSet<string> Cell = new(StringComparer.OrdinalIgnoreCase)
        { "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "xltm", "ods", "ots", "csv" };
    private static readonly HashSet<string> Slide = new(StringComparer.OrdinalIgnoreCase)
        { "ppt", "pptx", "pptm", "pps", "ppsx", "odp", "otp" };

    private static string Clean(string? ext) => (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();

    /// <summary>True when the Document Server can open the extension (text, spreadsheet or slides).</summary>
    public static bool IsOpenable(string? ext) => DocumentType(ext) is not null;

    private static string? DocumentType(string? ext)
    {
        var e = Clean(ext);
        return Word.Contains(e) ? "word" : Cell.Contains(e) ? "cell" : Slide.Contains(e) ? "slide" : null;
    }

    /// <summary>Document key: the file id and a hash of the fingerprint, within the characters and
    /// length the Document Server accepts. A new fingerprint gives a new key.</summary>
    public static string DocumentKey(int fileId, string fingerprint)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint ?? "")));
        return $"{fileId}-{hash[..32]}".ToLowerInvariant();
    }

    /// <summary>Editor config of <paramref name="file"/>; edit mode only with a callback URL.</summary>
    public static Dictionary<string, object?> BuildConfig(
        OnlyOfficeFileInfo file, string fileUrl, string? callbackUrl, bool edit,
        int userId, string userName, bool embedded, bool downloadEnabled)
    {
        var canEdit = edit && !string.IsNullOrEmpty(callbackUrl) && OnlyOfficeFormats.IsEditable(file.Extension);
        var editorConfig = new Dictionary<string, object?>
        {
            ["mode"] = canEdit ? "edit" : "view",
            ["lang"] = "it",
            ["user"] = new Dictionary<string, object?> { ["id"] = userId.ToString(), ["name"] = userName },
        };
        if (canEdit) editorConfig["callbackUrl"] = callbackUrl;
        return new Dictionary<string, object?>
        {
            ["document"] = new Dictionary<string, object?>
            {
                ["fileType"] = Clean(file.Extension),
                ["key"] = DocumentKey(file.FileId, file.CacheKey),
                ["title"] = file.Fonte,
                ["url"] = fileUrl,
                ["permissions"] = new Dictionary<string, object?>
                {
                    ["edit"] = canEdit,
                    ["download"] = downloadEnabled,
                    ["print"] = downloadEnabled,
                },
            },
            ["documentType"] = DocumentType(file.Extension),
            ["editorConfig"] = editorConfig,
            ["type"] = embedded ? "embedded" : "desktop",
        };
    }
}
