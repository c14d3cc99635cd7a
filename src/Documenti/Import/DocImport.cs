/*
 * Turns an uploaded file name into document fields according to the import options. Parse first
 * splits off the extension with SplitName, then cuts the description, code and revision out of the
 * base name through 1-based position helpers. An empty description falls back to the whole base
 * name and then to the raw file name. A revision that fails to parse becomes 0 with a flag set
 * instead of throwing.
 */
namespace Syrilio.Documenti.Import;

public sealed record DocImportOptions(
    int IdTipoDefault,
    bool UsaTipiDaEstensione = false,
    int IniziaDescrizioneAlCarattere = 1,
    bool CreaCodice = false,
    int LunghezzaCodice = 0,
    bool ImportaRevisione = false,
    int InizioRevisione = 1,
    int FineRevisione = 1,
    bool ImportaCodice = false,
    int InizioCodice = 1,
    int FineCodice = 1,
    bool Approva = false);

public sealed record DocImportParsed(
    string Descrizione,
    string? Codice,
    int NroRevisione,
    string Extension,
    bool RevisioneParseError);

public static class DocImportParser
{
    public static (string Extension, string Base) SplitName(string? fileName)
    {
        var fn = fileName ?? string.Empty;
        var dot = fn.LastIndexOf('.');
        // A name with no dot, or whose only dot is its first character, keeps the whole name as
        // base with an empty extension; otherwise the extension includes the dot, so "Manuale.pdf"
        // gives ".pdf".
        if (dot <= 0) return (string.Empty, fn);
        return (fn[dot..], fn[..dot]);
    }

    static string From1(string? s, int start1)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Positions are 1-based: a start below 1 counts as 1, and a start past the end yields an
        // empty string.
        var i0 = Math.Max(1, start1) - 1;
        return i0 < s.Length ? s[i0..] : string.Empty;
    }

    static string Slice1(string? s, int start1, int end1)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var i0 = Math.Max(1, start1) - 1;
        // End is 1-based and inclusive, and zero or less means the end of the string; for "AB12
        // Manuale", start 3 and end 4 give i0 2 and i1 4, so "12".
        var i1 = end1 <= 0 ? s.Length : Math.Min(end1, s.Length);
        if (i0 >= s.Length || i1 <= i0) return string.Empty;
        return s[i0..i1];
    }

    public static DocImportParsed Parse(string? fileName, DocImportOptions o)
    {
        var (ext, noExt) = SplitName(fileName);

        var descRaw = From1(noExt, o.IniziaDescrizioneAlCarattere).Trim();
        if (descRaw.Length == 0) descRaw = noExt.Trim();
        if (descRaw.Length == 0) descRaw = (fileName ?? "documento").Trim();
        // Longer descriptions keep only their first 255 characters.
        if (descRaw.Length > 255) descRaw = descRaw[..255];

        string? codice = null;
        if (o.ImportaCodice)
        {
            var c = Slice1(noExt, o.InizioCodice, o.FineCodice).Trim();
            codice = c.Length > 0 ? c : null;
        }

        var nro = 0;
        var revErr = false;
        if (o.ImportaRevisione)
        {
            var s = Slice1(noExt, o.InizioRevisione, o.FineRevisione).Trim();
            // An empty or non-numeric slice sets the error flag and leaves the revision at 0.
            if (!int.TryParse(s, out nro)) { revErr = true; nro = 0; }
        }

        return new DocImportParsed(descRaw, codice, nro, ext, revErr);
    }
}

public sealed record DocImportFile(string FileName, byte[] Bytes);

public sealed record DocImportItemResult(
    string FileName,
    bool Created,
    int? IdDocumento,
    string? Codice,
    string? Descrizione,
    int? NroRevisione,
    string? Error,
    bool Approvato = false,
    Syrilio.Documenti.Archivio.DocDistribuzioneEmailDraft? EmailDraft = null);
