using System.Text;

namespace Syrilio.Documenti;

/// <summary>
/// Pure naming rules for an outgoing communication (comunicazione) — kept free of I/O so
/// they are directly testable.
/// </summary>
public static class ComunicazioneNaming
{
    // Characters a comunicazione descrizione must never carry: NUL, backspace, TAB, SI, LF,
    // CR and ESC, plus , . ' " : = / \ > < ÿ + * ? |.
    private const string Removed = "\0\b\t\u000F\n\r\u001B,.'\":=/\\><ÿ+*?|";

    /// <summary>
    /// 8 characters, reserved in DescrizioneMax with the extension.
    /// </summary>
    private const string SuffissoCopia = " - Copia";
    public const int DescrizioneMax = 1024;

    /// <summary>
    /// Truncates to the first 100 characters, strips the removed characters,
    /// and falls back to the generic "documento" when nothing but whitespace survives.
    /// </summary>
    public static string Descrizione(string? descrDocumento)
    {
        var raw = descrDocumento ?? "";
        // Cut before stripping, so the result can be shorter than 100 even when the input was
        // longer.
        if (raw.Length > 100)
            raw = raw[..100];

        var sb = new StringBuilder(raw.Length);
        foreach (var c in raw)
            if (Removed.IndexOf(c) < 0)
                sb.Append(c);
        var stripped = sb.ToString();

        // Null, empty, or only removed characters and whitespace all give "documento".
        return string.IsNullOrWhiteSpace(stripped) ? "documento" : stripped;
    }

    /// <summary>
    /// Descrizione of a documento copy: when the descrizione ends with the document's
    /// extension, " - Copia" is inserted before it ("x.docx" -> "x - Copia.docx");
    /// otherwise " - Copia" is appended at the end. When the copy would
    /// pass the 1024 descr limit it is clamped to 1024 total characters, cutting
    /// the user's OWN base — the extension and the " - Copia" marker
    /// both survive.
    /// </summary>
    public static string Copia(string? descrizione, string? ext)
    {
        var d = (descrizione ?? "").Trim();
        var e = (ext ?? "").Trim();
        var estensione = "";
        // "pdf" and ".pdf" are treated alike.
        if (e.Length > 0 && !e.StartsWith('.'))
            e = "." + e;
        // Requires the descrizione to be longer than the extension, so ".docx" alone keeps no base
        // and gets " - Copia" appended.
        if (e.Length > 1 && d.Length > e.Length
            && d.EndsWith(e, StringComparison.OrdinalIgnoreCase))
        {
            // The descr's own extension (case kept) moves after the " - Copia" marker.
            estensione = d[^e.Length..];
            // "Rel .PDF" with ext pdf becomes base "Rel", extension ".PDF".
            d = d[..^e.Length].TrimEnd();
        }
        if (d.Length == 0) d = "documento";
        // With ".docx", maxBase = 1024 - 8 - 5 = 1011; only the base is cut.
        var maxBase = DescrizioneMax - SuffissoCopia.Length - estensione.Length;
        // TrimEnd after the cut can shorten further, never lengthen.
        if (d.Length > maxBase) d = d[..maxBase].TrimEnd();
        return d + SuffissoCopia + estensione;
    }
}
