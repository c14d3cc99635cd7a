using System;
using System.Collections.Generic;

namespace Syrilio.Documenti;

/// <summary>
/// Estensioni modificabili in OnlyOffice: gate lato server per save/commit.
/// </summary>
public static class OnlyOfficeFormats
{
    /// <summary>
    /// Matching ignores case. IsEditable trims whitespace and every leading dot, so ".DOCX" and
    /// "docx" both match.
    /// </summary>
    private static readonly HashSet<string> Editable = new(StringComparer.OrdinalIgnoreCase)
    {
        "doc", "docx", "docm", "dot", "dotx",
        "odt", "ott", "rtf", "txt", "html", "htm",
        "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "xltm", "ods", "ots",
        "csv",
        "ppt", "pptx", "pptm", "pps", "ppsx", "odp", "otp",
    };

    /// <summary>True se l'estensione è modificabile in OnlyOffice.</summary>
    public static bool IsEditable(string extension)
        => Editable.Contains((extension ?? string.Empty).Trim().TrimStart('.'));
}
