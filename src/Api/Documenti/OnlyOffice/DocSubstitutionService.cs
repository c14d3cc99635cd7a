/*
 * Turns a document's source file into a tag-stamped DOCX by giving the OnlyOffice Document Builder
 * a signed script URL and collecting its output. DocSubstitutionService loads the revision data
 * and checks that it can be substituted. It then runs the builder, either storing the result for
 * an approved revision or returning it as a preview; separately, BuildScript assembles the builder
 * script from text tags and image tags. Image tags are found by scanning the flattened XML of the
 * DOCX body, headers and footers with time-bounded regexes. Each logo or chart picture is sized by
 * fitting its pixel aspect ratio, which ImagePixelSize reads from the PNG, JPEG or BMP header,
 * into a scaled EMU box.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Syrilio.Cruscotti;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>Generates the "substituted" (stamped-tags) copy of a document revision's source file
/// on demand (or right after approval, in the background) via the OnlyOffice Document Builder.</summary>
public sealed class DocSubstitutionService
{
    private readonly DocArchivioRepository _repo;
    private readonly OnlyOfficeBuilder _builder;
    private readonly Syrilio.Cruscotti.CruscottoChartImageService _chart;
    private readonly OnlyOfficeSettings _oo;
    private readonly ILogger<DocSubstitutionService> _log;

    public DocSubstitutionService(DocArchivioRepository repo, OnlyOfficeBuilder builder,
        Syrilio.Cruscotti.CruscottoChartImageService chart, IConfiguration cfg, ILogger<DocSubstitutionService> log)
    {
        _repo = repo;
        _builder = builder;
        _chart = chart;
        // Settings are loaded from configuration once, at construction, and reused by every call
        // below.
        _oo = OnlyOfficeSettings.Load(cfg);
        _log = log;
    }

    /// <summary>Tag substitution needs OnlyOffice enabled.</summary>
    public bool Enabled => _oo.IsEnabled;
    /// <summary>
    /// Needs a loaded row with AutoSubstitute set, a positive source file id and a builder-openable
    /// extension, compared case-insensitively after leading dots are removed; e.g. ".DOCX" passes,
    /// while a null extension becomes "" and fails.
    /// </summary>
    public static bool CanSubstitute(DocSubstitutionData data) =>
        data != null && data.AutoSubstitute && data.SourceFileId > 0 && BuilderOpenable.Contains((data.SourceExt ?? "").TrimStart('.'));

    /// <summary>Generates the substituted copy and stores it in the version row. Returns success.</summary>
    public async Task<bool> GenerateAndStoreAsync(int idRevisione, int userId, CancellationToken ct)
    {
        // requireApproved makes RunAsync return null while the revision has no approval date, so
        // only approved revisions get a stored copy; previews skip that check.
        var outBytes = await RunAsync(idRevisione, userId, ct, requireApproved: true);
        // Null and empty output both count as failure, so nothing is written.
        if (outBytes == null || outBytes.Length == 0) return false;
        // The stored copy is always labelled .docx, matching the builder's DOCX export; storage
        // errors are logged and reported as false, not thrown.
        try { return _repo.StoreSubstitutedFile(idRevisione, outBytes, ".docx"); }
        catch (Exception ex) { _log.LogWarning(ex, "Storing substituted file failed for revision {Rev}", idRevisione); return false; }
    }

    /// <summary>Generates a preview copy (without persisting) — used before approval. Same tag
    /// resolution; only author/data-independent fields are still empty until closing.</summary>
    public Task<byte[]> GeneratePreviewAsync(int idRevisione, int userId, CancellationToken ct) =>
        RunAsync(idRevisione, userId, ct);

    /// <summary>
    /// Shared by the stored and preview paths: returns the builder's bytes, or null when OnlyOffice
    /// is off, the revision can't be substituted, approval is required but missing, or any step
    /// throws.
    /// </summary>
    private async Task<byte[]> RunAsync(int idRevisione, int userId, CancellationToken ct, bool requireApproved = false)
    {
        if (!_oo.IsEnabled) return null;
        try
        {
            var data = _repo.LoadSubstitutionData(idRevisione);
            if (!CanSubstitute(data)) return null;
            if (requireApproved && data.Ctx.DataApprovazione == null) return null;

            // The token lives for the configured TTL but at least 5 minutes, e.g. a
            // TokenTtlMinutes of 2 still gives 5.
            long expires = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
            // This token carries only the revision and user, with document id, file id and
            // extension left zero or empty; it is signed into the subst-script URL that the
            // builder is handed as its script location.
            var fileToken = new OnlyOfficeFileToken(0, idRevisione, 0, "", userId, false, expires);
            string img = OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret);
            string url = _oo.BackendPublicUrl.TrimEnd('/') + "/api/documenti/onlyoffice/subst-script?t=" + Uri.EscapeDataString(img);

            var bytes = await _builder.RunAsync(_oo, url, ct);
            // Empty output is logged but still returned, so the caller decides what to do with it.
            if (bytes == null || bytes.Length == 0)
                _log.LogWarning("Substitution produced no output for revision {Rev}", idRevisione);
            return bytes;
        }
        catch (Exception ex) { _log.LogWarning(ex, "Substitution failed for revision {Rev}", idRevisione); return null; }
    }

    /// <summary>Builder script replacing tags in the source file with the version's values.</summary>
    public string BuildScript(int idRevisione, int userId)
    {
        // Loads the revision data again on its own, so the substitutability check is re-applied
        // here but the approval check is not.
        var data = _repo.LoadSubstitutionData(idRevisione);
        if (!CanSubstitute(data)) return null;
        long expires = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
        // Unlike the script token, this one names the document, the source file and its extension,
        // so the URL built from it points at the source file itself.
        var fileToken = new OnlyOfficeFileToken(data.IdDocumento, idRevisione, data.SourceFileId, data.SourceExt,
            userId, false, expires);
        string imagingToken = OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret);
        string sourceUrl = _oo.BackendPublicUrl.TrimEnd('/') + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(imagingToken);
        // Text tags come from the revision context, image tags from scanning the source file, and
        // both feed the generated script.
        var tags = DocTagResolver.Resolve(data.Ctx);
        var images = ResolveImages(data.SourceFileId, data.SourceExt, data.LogoBytes, data.LogoExt, userId);
        return DocSubstitutionScript.Build(sourceUrl, tags, images);
    }

    /// <summary>Resolves the image tags found in the source file: <c>&lt;LOGO&gt;</c>/<c>&lt;LOGO,SIZE=n&gt;</c> →
    /// the uploaded logo (inserted at build time, so any logo format allowed); <c>&lt;CHART=id,SCALE=n,SKIN=s&gt;</c>
    /// → the rendered chart PNG. Tags whose resource is unavailable stay as literal text in the output.</summary>
    public List<DocImageTag> ResolveImages(int sourceFileId, string sourceExt, byte[] logoBytes, string logoExt, int userId)
    {
        // A tag whose resource is missing is simply absent from this list, which is how it stays
        // as literal text.
        var list = new List<DocImageTag>();
        // Tags inside the source docx are read straight from the package XML.
        string xml = ReadDocxText(sourceFileId, sourceExt);
        List<(string Placeholder, int Pct)> logoTags;
        List<(string Placeholder, int ChartId, int Pct, string Skin)> chartTags;
        try
        {
            // With no scannable package (not DOCX, or unreadable), the plain <LOGO> tag at 80% is
            // assumed and no chart tags are; e.g. an .odt source can only get the plain logo tag
            // resolved.
            logoTags = xml != null ? ParseLogoTags(xml) : new List<(string, int)> { ("<LOGO>", 80) };
            chartTags = xml != null ? ParseChartTags(xml) : new List<(string, int, int, string)>();
        }
        catch (RegexMatchTimeoutException)
        {
            // Bounded evaluation: a pathological input must not pin a worker.
            _log.LogWarning("Image tag scan timed out for file {File}", sourceFileId);
            // An empty list gives the script no images at all, so every image tag stays as text.
            return list;
        }

        // The logo tag may appear several times, with a different size each — one flow per tag.
        if (logoBytes != null && logoBytes.Length > 0)
            foreach (var tag in logoTags)
            {
                // Each distinct tag is sized on its own: <LOGO> and <LOGO,SIZE=160> in one file
                // yield two entries with the same bytes, the second with a doubled box.
                var (pw, ph) = LogoSize(logoBytes, tag.Pct);
                // A missing logo extension is passed on as png.
                list.Add(new DocImageTag(tag.Placeholder, logoBytes, logoExt ?? "png", pw, ph));
            }
        // Charts are resolved even when no logo is configured.
        list.AddRange(RenderCharts(chartTags, userId));
        return list;
    }

    // ------------------------------------------------------------------
    // Image-tag parsing
    // ------------------------------------------------------------------

    /// <summary>True when the Document Builder can open the file type, so the
    /// upload-time scan only runs where it can find something.</summary>
    public static bool IsBuilderOpenable(string ext) => BuilderOpenable.Contains((ext ?? "").Trim().TrimStart('.'));

    /// <summary>Every distinct <c>&lt;LOGO&gt;</c>/<c>&lt;LOGO,SIZE=n&gt;</c> tag found in the package text,
    /// in document order, each with its size in percent (1..1000; default 80, the logo base box).
    /// One substitution flow per distinct tag text, so the same logo can be placed several times
    /// at different sizes.</summary>
    internal static List<(string Placeholder, int Pct)> ParseLogoTags(string text)
    {
        var list = new List<(string Placeholder, int Pct)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Matches are enumerated lazily, so a regex timeout surfaces inside this loop and
        // propagates to ResolveImages.
        foreach (Match m in LogoTagRx.Matches(text ?? ""))
        {
            // Group 1 only succeeds for the SIZE form, and its value is clamped: SIZE=0 → 1,
            // SIZE=2500 → 1000, plain <LOGO> → 80. The pattern ignores case, so <logo> matches
            // too.
            int pct = m.Groups[1].Success && TryParseDigits(m.Groups[1].Value, out int n) ? Math.Clamp(n, 1, 1000) : 80;
            // Dedup is by exact tag text with ordinal comparison, so <LOGO> and <logo> are kept as
            // separate entries, while a repeated <LOGO,SIZE=50> is kept once, at its first
            // position.
            if (seen.Add(m.Value)) list.Add((m.Value, pct));
        }
        return list;
    }

    /// <summary>Distinct <c>&lt;CHART=id,...&gt;</c> tags found in the package text, in document order, each
    /// with its display scale in % (default 80) and optional skin name. Duplicates are dropped by identical
    /// tag text, so the same chart can appear several times at different scales.</summary>
    internal static List<(string Placeholder, int ChartId, int Pct, string Skin)> ParseChartTags(string text)
    {
        var list = new List<(string Placeholder, int ChartId, int Pct, string Skin)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in ChartTagRx.Matches(text ?? ""))
        {
            // \d also matches non-ASCII decimal digits, which the ASCII-only parse rejects, so
            // such a tag is skipped; nine ASCII digits always fit in an int.
            if (!TryParseDigits(m.Groups[1].Value, out int id)) continue; // no `int` overflow arithmetic
            // Dedup runs only after the id check, by exact tag text.
            if (!seen.Add(m.Value)) continue;
            string attrs = m.Groups[2].Value;
            Match sm = ScaleRx.Match(attrs);
            // SCALE is found in any case and at any position among the attributes, and it is not
            // clamped here; e.g. <CHART=7,SCALE=150,SKIN=dark> gives id 7, 150% and skin "dark".
            int pct = sm != null && sm.Success && TryParseDigits(sm.Groups[1].Value, out int sn) ? sn : 80;
            Match skM = SkinRx.Match(attrs);
            // The skin runs up to the next comma and is trimmed; without a SKIN attribute it is
            // null.
            string skin = skM != null && skM.Success ? skM.Groups[1].Value.Trim() : null;
            list.Add((m.Value, id, pct, skin));
        }
        return list;
    }

    /// <summary>Digits-only parse: a LOGO/CHART tag sits in raw package text (headers/footers too), and the
    /// invariant Int32 parse would accept a leading '-' sign and throw OverflowException on a long digit run.
    /// No NumberStyles bits set → only ASCII digits pass, so a culture-specific group separator can't hide a second number.</summary>
    private static bool TryParseDigits(string s, out int value) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    /// <summary>Renders the chart tags at the given scale and skin. A chart that fails to render
    /// is skipped, so its tag stays as text.</summary>
    private List<DocImageTag> RenderCharts(List<(string Placeholder, int ChartId, int Pct, string Skin)> chartTags, int userId)
    {
        var list = new List<DocImageTag>();
        foreach (var tag in chartTags)
        {
            byte[] png;
            // The chart service gets the tag's raw percentage and skin, so each tag renders its
            // own picture.
            try { png = _chart.Render(userId, tag.ChartId, tag.Pct, tag.Skin); }
            catch (Exception ex) { _log.LogWarning(ex, "Chart {Id} render failed", tag.ChartId); png = null; }
            if (png == null || png.Length == 0) continue; // not accessible / not found / empty: tag stays as text
            // The rendered PNG is then fitted into the chart box at the same percentage.
            var (pw, ph) = ChartSize(png, tag.Pct);
            list.Add(new DocImageTag(tag.Placeholder, png, "png", pw, ph));
        }
        return list;
    }

    /// <summary>The logo flows into the logo base box, scaled by the tag's percentage (80 = base box); the
    /// picture is then fitted INTO it — its aspect ratio stays. An unreadable image fills the scaled box.</summary>
    internal static (long W, long H) LogoSize(byte[] image, int sizePercent)
    {
        // E.g. at 80% a 400×100 px logo fits the 1800000×720000 EMU box as 1800000×450000, while a
        // square logo is height-bound at 720000×720000.
        return FitInBox(image, LogoBox, sizePercent);
    }

    /// <summary>Percentages are clamped to 1..1000; zero or negative values fall back to 80 (the base box).</summary>
    private static (long W, long H) FitInBox(byte[] image, (long W, long H) box, int percent)
    {
        // Zero or negative goes to 80 before clamping, e.g. 0 → 80 and 1500 → 1000.
        int pct = Math.Clamp(percent <= 0 ? 80 : percent, 1, 1000);
        // The base box is defined at 80%, so it is scaled by pct/80 in integer arithmetic (160
        // doubles it, 40 halves it), with at least 1 EMU each way.
        long w = Math.Max(1, box.W * pct / 80);
        long h = Math.Max(1, box.H * pct / 80);
        // An image whose size can't be read is stretched to the whole scaled box.
        if (!ImagePixelSize.TryRead(image, out int pw, out int ph)) return (w, h);
        // Tries full width first; TryRead guarantees that pw and ph are positive, so the division
        // is defined.
        long targetH = (long)Math.Round(w * (double)ph / pw);
        if (targetH <= h) return (w, Math.Max(1, targetH));
        // Otherwise the picture is height-bound, and its width comes from the aspect ratio.
        return (Math.Max(1, (long)Math.Round(h * (double)pw / ph)), h);
    }

    /// <summary>Chart picture in the chart base box, fitted with aspect ratio preserved; the tag's
    /// SCALE multiplies that box the same way.</summary>
    internal static (long W, long H) ChartSize(byte[] png, int scalePercent)
    {
        // E.g. SCALE=120 turns the 5400000×3420000 EMU box into 8100000×5130000 before fitting.
        return FitInBox(png, ChartBox, scalePercent);
    }

    /// <summary>Plain text of the docx package (body, headers, footers).
    /// Null when not a docx package or unreadable.</summary>
    private string ReadDocxText(int fileId, string ext)
    {
        string e = (ext ?? "").TrimStart('.').ToLowerInvariant();
        // Only the ZIP-based Word formats are scanned; any other extension returns null, and the
        // caller falls back to the default logo tag.
        if (e != "docx" && e != "docm" && e != "dotx" && e != "docxf") return null;
        var f = _repo.LoadOnlyOfficeFileBytes(fileId, e);
        if (f == null) return null;
        try
        {
            using var ms = new MemoryStream(f.Bytes);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            var sb = new StringBuilder();
            foreach (var entry in zip.Entries)
            {
                string n = entry.FullName;
                // Only the body, header and footer parts are read; other parts, such as footnotes,
                // are never scanned.
                bool include = n == "word/document.xml"
                    || (n.StartsWith("word/header", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal))
                    || (n.StartsWith("word/footer", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal));
                if (!include) continue;
                using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                // A newline follows each flattened part, and the chart pattern can't cross it, so
                // a tag can't join the end of one part with the start of the next.
                sb.Append(OoxmlText.Flatten(sr.ReadToEnd())).Append('\n');
            }
            // A package without matching parts gives null, the same as an unreadable one.
            return sb.Length == 0 ? null : sb.ToString();
        }
        catch { return null; }
    }
    // Base boxes at 80%: logo 1800000×720000 EMU (50×20mm),
    // chart 5400000×3420000 EMU (150×95mm).
    private static readonly (long W, long H) LogoBox = (1800000L, 720000L);
    private static readonly (long W, long H) ChartBox = (5400000L, 3420000L);

    // The tags reach raw package text; matches run under a timeout, so a runaway pattern on
    // crafted input fails the scan instead of pinning a worker thread.
    private static readonly TimeSpan RxTimeout = TimeSpan.FromSeconds(1);

    /// <summary><c>&lt;CHART=id&gt;</c> with optional <c>,SCALE=n</c> (display scale in %, default 80)
    /// and/or <c>,SKIN=name</c>. The attribute part excludes '&lt;', '&gt;' and newlines, so a match
    /// never spans tags or lines.</summary>
    private static readonly Regex ChartTagRx = new Regex(@"<CHART=(\d{1,9})([^<>\n]{0,120})>",
        RegexOptions.Compiled, RxTimeout);
    /// <summary>
    /// The optional SIZE takes up to four digits in any case; a longer run, e.g.
    /// &lt;LOGO,SIZE=12345&gt;, doesn't match and stays as text.
    /// </summary>
    private static readonly Regex LogoTagRx = new Regex(@"<LOGO(?:,SIZE=(\d{1,4}))?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);
    // No `int` conversion inside the regex; the digits are converted by the digits-only parse at the call site.
    private static readonly Regex ScaleRx = new Regex(@"SCALE=(\d{1,4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);
    /// <summary>
    /// A skin name stops at a comma or '&gt;' and keeps at most its first 64 characters.
    /// </summary>
    private static readonly Regex SkinRx = new Regex(@"SKIN=([^,>]{1,64})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);

    /// <summary>Source formats the Document Builder can open and export back to DOCX.</summary>
    private static readonly HashSet<string> BuilderOpenable = new(StringComparer.OrdinalIgnoreCase)
        { "docx", "docm", "dotx", "docxf", "doc", "dot", "odt", "ott", "fodt", "rtf", "txt" };
}

/// <summary>
/// Width/height of a PNG/JPEG/BMP, read from its header — no <c>System.Drawing</c> (unsupported
/// off-Windows in .NET). Used to fit substituted logos/charts into the template tag boxes without
/// squashing them.
/// </summary>
public static class ImagePixelSize
{
    /// <summary>
    /// Tries PNG, then JPEG, then BMP, and accepts a result only when both dimensions are positive;
    /// otherwise both outputs are reset to 0 and false is returned.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        if ((TryPng(data, ref width, ref height) || TryJpeg(data, ref width, ref height) || TryBmp(data, ref width, ref height))
            && width > 0 && height > 0)
            return true;
        width = height = 0;
        return false;
    }

    /// <summary>
    /// Checks only the first four signature bytes and the IHDR chunk type, then reads the
    /// dimensions at the fixed IHDR offsets.
    /// </summary>
    private static bool TryPng(ReadOnlySpan<byte> d, ref int w, ref int h)
    {
        // 89 50 4E 47 0D 0A 1A 0A · IHDR (13 bytes) with width/height as big-endian uint at 16/20.
        if (d.Length < 24 || d[0] != 0x89 || d[1] != 0x50 || d[2] != 0x4E || d[3] != 0x47
            || d[12] != 0x49 || d[13] != 0x48 || d[14] != 0x44 || d[15] != 0x52) return false;
        uint pw = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d.Slice(16, 4));
        uint ph = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d.Slice(20, 4));
        // Values above int.MaxValue are rejected rather than wrapped to negatives.
        if (pw > int.MaxValue || ph > int.MaxValue) return false;
        w = (int)pw; h = (int)ph;
        return true;
    }

    private static bool TryJpeg(ReadOnlySpan<byte> d, ref int w, ref int h)
    {
        // FF D8 · segments FF <marker> <len:2 big-endian> ...; SOFn carries the dimensions.
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
        // Starts right after the SOI marker and walks the file segment by segment.
        int i = 2;
        while (i + 4 <= d.Length)
        {
            if (d[i] != 0xFF) return false;
            byte marker = d[i + 1];
            if (marker == 0xFF) { i++; continue; }               // fill byte
            if (marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) { i += 2; continue; } // standalone
            if (marker == 0xD9 || marker == 0xDA) return false;  // EOI / start of scan: no SOF seen
            // The length counts its own two bytes but not the marker, so a value below 2 is
            // malformed.
            int len = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 2, 2));
            if (len < 2) return false;
            // C4, C8 and CC fall in the C0–CF range but are not frame headers, so they are skipped
            // like any other segment.
            bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
            if (sof)
            {
                if (len < 7 || i + 9 > d.Length) return false;
                // After the length comes one precision byte, then height and width as big-endian
                // u16; e.g. for an SOF at offset 2, height sits at bytes 7–8 and width at 9–10.
                h = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 5, 2));
                w = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.Slice(i + 7, 2));
                return true;
            }
            // Skips the two marker bytes plus the segment, e.g. an APP0 with len 16 at offset 2
            // moves i to 20.
            i += 2 + len;
        }
        return false;
    }

    private static bool TryBmp(ReadOnlySpan<byte> d, ref int w, ref int h)
    {
        // BM · 14-byte file header · DIB header size at 14: 40/108/124 (w,i32 at 18; h,i32 at 22).
        // 12 = OS/2 core variant (u16 at 18/20). Top-down heights are negative.
        if (d.Length < 18 || d[0] != 0x42 || d[1] != 0x4D) return false;
        // The DIB header size selects the layout: 12 is the core header with 16-bit sizes, and 40
        // or more uses signed 32-bit sizes.
        int dib = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(d.Slice(14, 4));
        if (dib == 12)
        {
            if (d.Length < 22) return false;
            w = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(18, 2));
            h = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(20, 2));
            return true;
        }
        // Sizes other than 12 that are below 40 are rejected, as is data too short to hold both
        // 32-bit fields.
        if (dib < 40 || d.Length < 26) return false;
        int bw = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(d.Slice(18, 4));
        int bh = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(d.Slice(22, 4));
        // int.MinValue has no positive counterpart, and Math.Abs would throw on it; other negative
        // heights (top-down rows) become positive, and a negative width passes here but is then
        // rejected by TryRead.
        if (bh == int.MinValue) return false;
        w = bw; h = Math.Abs(bh);
        return true;
    }
}
