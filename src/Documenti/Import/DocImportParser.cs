/*
 * Splits a file name into extension and base name, then cuts a description, an optional code and
 * an optional revision number out of the base using 1-based positions from the options. The
 * slicing helpers clamp out-of-range positions to empty strings instead of throwing, and an
 * unparseable revision is reported through a flag.
 */
using System;
using System.Linq;

namespace Syrilio.Documenti.Import;

public static class DocImportParser
{
    public static (string Ext, string NameNoExt) SplitName(string fileName)
    {
        var name = fileName ?? string.Empty;
        var i = name.LastIndexOf('.');
        // Returns no extension when there is no dot or the only dot is at index 0 (".gitignore");
        // "a.b.docx" yields ".docx" and "a.b".
        if (i <= 0) return (string.Empty, name); // niente estensione o dotfile

        var ext = name.Substring(i); // include il punto, es ".docx"
        var baseName = name.Substring(0, i);
        return (ext, baseName);
    }

    private static string From1(string s, int start1)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Start positions below 1 count as 1; a start past the end gives an empty string.
        var start0 = Math.Max(1, start1) - 1;
        return start0 < s.Length ? s.Substring(start0) : string.Empty;
    }

    private static string Slice1(string s, int start1, int end1)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var start0 = Math.Max(1, start1) - 1;
        // The end position is inclusive; zero or negative means "to the end". For example, "AB123"
        // with 3..5 gives start0 2, endExcl 5, so the result is "123".
        var endExcl = end1 <= 0 ? s.Length : Math.Min(end1, s.Length);
        if (start0 >= s.Length || endExcl <= start0) return string.Empty;
        return s.Substring(start0, endExcl - start0);
    }

    public static DocImportParsed Parse(string fileName, DocImportOptions o)
    {
        var (ext, nameNoExt) = SplitName(fileName);

        // Descrizione (troncata a 255)
        var descr = From1(nameNoExt, o.IniziaDescrizioneAlCarattere).Trim();
        if (descr.Length == 0) descr = nameNoExt.Trim();
        if (descr.Length == 0) descr = (fileName ?? "documento").Trim();
        if (descr.Length > 255) descr = descr.Substring(0, 255);

        // Codice (opzionale)
        string? codice = null;
        if (o.ImportaCodice)
        {
            var c = Slice1(nameNoExt, o.InizioCodice, o.FineCodice).Trim();
            if (c.Length > 0) codice = c;
        }

        // Revisione (opzionale)
        var nroRev = 0;
        var revErr = false;
        if (o.ImportaRevisione)
        {
            var r = Slice1(nameNoExt, o.InizioRevisione, o.FineRevisione).Trim();
            // An empty or non-numeric slice sets the error flag and keeps the revision at 0.
            if (!int.TryParse(r, out nroRev))
            {
                revErr = true;
                nroRev = 0;
            }
        }

        return new DocImportParsed(
            Descrizione: descr,
            Codice: codice,
            NroRevisione: nroRev,
            Extension: ext,
            RevisioneParseError: revErr);
    }
}
