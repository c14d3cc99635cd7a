// Sostituzione dei tag nel documento sorgente di una revisione tramite OnlyOffice DocumentBuilder.
// Legge il file sorgente e i dati di contesto, genera lo script di sostituzione (con logo e
// grafici inline) e lo fa eseguire al docbuilder, che restituisce il .docx sostituito.

using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syrilio.Cruscotti;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>
/// Builds the substitution script and runs it on the docbuilder. Every failure ends as null or
/// false, so callers fall back to the plain file.
/// </summary>
public sealed class DocSubstitutionService {
    // Limiti (EMU) delle immagini inline alla scala di default 80:
    //   LOGO 1800000 × 720000, CHART 5400000 × 3420000.
    private static readonly (long Cx, long Cy) LogoBox  = (1_800_000L,   720_000L);
    private static readonly (long Cx, long Cy) ChartBox = (5_400_000L, 3_420_000L);

    // Timeout regexp per evitare ReDoS con input utente.
    private static readonly TimeSpan RxTimeout = TimeSpan.FromSeconds(1);

    // `<CHART=id>` o `<CHART=id,SCALE=pct,SKIN=tema>`: id numerico, poi le chiavi extra fino a `>`.
    private static readonly Regex ChartTagRx =
        new Regex(@"<CHART=(\d{1,9})([^<>\n]{0,120})>", RegexOptions.Compiled, RxTimeout);
    /// <summary>
    /// Matched case-insensitively, so `&lt;logo&gt;` and `&lt;LOGO&gt;` are kept as two distinct
    /// tags. SIZE allows up to four digits and is clamped later to 1-1000.
    /// </summary>
    private static readonly Regex LogoTagRx =
        new Regex(@"<LOGO(?:,SIZE=(\d{1,4}))?>", RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);
    // Chiave extra `SCALE=` nel post-id di un tag CHART (default 80).
    private static readonly Regex ScaleRx =
        new Regex(@"SCALE=(\d{1,4})", RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);
    // Chiave extra `SKIN=` — tema del grafico, valore fino a `,`/`>`.
    private static readonly Regex SkinRx =
        new Regex(@"SKIN=([^,>]{1,64})", RegexOptions.IgnoreCase | RegexOptions.Compiled, RxTimeout);

    // Allowlist di formati che DocBuilder (OnlyOffice DocumentBuilder) sa aprire
    // come sorgente e riscrivere in .docx con sostituzione. Tutto il resto (PDF,
    // immagini, archivi, fogli) va scartato: l'utente continua col download plain.
    private static readonly HashSet<string> BuilderOpenable = new(StringComparer.OrdinalIgnoreCase) {
        "docx", "docm", "dotx", "docxf", "doc", "dot", "odt", "ott", "fodt", "rtf", "txt"
    };

    private readonly DocArchivioRepository _repo;
    private readonly OnlyOfficeBuilder _builder;
    private readonly CruscottoChartImageService _chart;
    private readonly OnlyOfficeSettings _oo;
    private readonly ILogger<DocSubstitutionService> _log;

    public DocSubstitutionService(
        DocArchivioRepository repo,
        OnlyOfficeBuilder builder,
        CruscottoChartImageService chart,
        IConfiguration cfg,
        ILogger<DocSubstitutionService> log) {
        _repo = repo;
        _builder = builder;
        _chart = chart;
        _oo = OnlyOfficeSettings.Load(cfg);
        _log = log;
    }

    public bool Enabled => _oo.IsEnabled;

    /// <summary>
    /// True se la sostituzione automatica e' attiva e il docbuilder dovrebbe riuscire
    /// a leggere e riscrivere il sorgente.
    /// </summary>
    public static bool CanSubstitute(DocSubstitutionData? data) {
        // A zero or negative source id means there is no file to open. Only leading dots are
        // stripped, so the extension must match the allowlist exactly apart from case.
        if (data is null || !data.AutoSubstitute || data.SourceFileId <= 0) return false;
        var ext = (data.SourceExt ?? "").TrimStart('.');
        return BuilderOpenable.Contains(ext);
    }

    /// <summary>
    /// Genera il .docx con i tag sostituiti per una revisione approvata e lo archivia.
    /// </summary>
    /// <param name="idRevisione">Id della revisione.</param>
    /// <param name="userId">Id account.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>true se il file sostituito e' stato prodotto e archiviato.</returns>
    public async Task<bool> GenerateAndStoreAsync(int idRevisione, int userId, CancellationToken ct) {
        // Only approved revisions are stored. Previews skip this check.
        var bytes = await RunAsync(idRevisione, userId, ct, requireApproved: true).ConfigureAwait(false);
        if (bytes is not { Length: > 0 }) return false;
        try {
            // A storage failure is logged and reported as false, the same as a failed
            // substitution.
            return _repo.StoreSubstitutedFile(idRevisione, bytes, ".docx");
        } catch (Exception ex) {
            _log.LogWarning(ex, "Storing substituted file failed for revision {Rev}", idRevisione);
            return false;
        }
    }

    /// <summary>
    /// Genera il documento sostituito on-demand, senza archiviarlo.
    /// </summary>
    public Task<byte[]?> GeneratePreviewAsync(int idRevisione, int userId, CancellationToken ct) =>
        RunAsync(idRevisione, userId, ct, requireApproved: false);

    /// <summary>
    /// Core sostituzione. Restituisce null se: disabilitato, sorgente non sostituibile,
    /// revisione non approvata (quando richiesto), errore OnlyOffice/Builder.
    /// </summary>
    private async Task<byte[]?> RunAsync(int idRevisione, int userId, CancellationToken ct, bool requireApproved = false) {
        if (!_oo.IsEnabled) return null;
        try {
            var data = _repo.LoadSubstitutionData(idRevisione);
            if (!CanSubstitute(data)) return null;
            // CanSubstitute has already rejected null, so data is set here.
            if (requireApproved && !data!.Ctx.DataApprovazione.HasValue) return null;

            // Lo script JS va disponibile come URL; il docbuilder lo scarica.
            var exp = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
            // The TTL is at least five minutes, so a configured 0 still gives 5 and the docbuilder
            // has time to fetch the script. This token carries only the revision and the user.
            var fileToken = new OnlyOfficeFileToken(0, idRevisione, 0, "", userId, false, exp);
            var tok = OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret);
            var scriptUrl = _oo.BackendPublicUrl.TrimEnd('/')
                + "/api/documenti/onlyoffice/subst-script?t=" + Uri.EscapeDataString(tok);

            // The docbuilder downloads the script from scriptUrl, runs it and returns the produced
            // file. An empty result is logged but still returned, and callers treat it as no
            // output.
            var bytes = await _builder.RunAsync(_oo, scriptUrl, ct).ConfigureAwait(false);
            if (bytes is not { Length: > 0 })
                _log.LogWarning("Substitution produced no output for revision {Rev}", idRevisione);
            return bytes;
        } catch (Exception ex) {
            // Any exception, cancellation included, is logged and turned into null.
            _log.LogWarning(ex, "Substitution failed for revision {Rev}", idRevisione);
            return null;
        }
    }

    /// <summary>
    /// Genera lo script JS di sostituzione per la revisione: URL firmato del file sorgente,
    /// tag risolti dal contesto e immagini (logo e grafici).
    /// </summary>
    public string? BuildScript(int idRevisione, int userId) {
        var data = _repo.LoadSubstitutionData(idRevisione);
        if (data is null || !CanSubstitute(data)) return null;

        var exp = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
        // This token carries the document, revision, source file and extension, so the file
        // endpoint serves the source that the script opens.
        var fileToken = new OnlyOfficeFileToken(
                data.IdDocumento, idRevisione, data.SourceFileId, data.SourceExt, userId, false, exp);
        var tok = OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret);
        var scriptUrl = _oo.BackendPublicUrl.TrimEnd('/')
            + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(tok);

        // Text tags come from the record context. Image tags come from scanning the source file.
        var tags = DocTagResolver.Resolve(data.Ctx);
        var images = ResolveImages(data.SourceFileId, data.SourceExt, data.LogoBytes, data.LogoExt, userId);
        return DocSubstitutionScript.Build(scriptUrl, tags, images);
    }

    /// <summary>
    /// Risolve le immagini segnaposto nel testo del sorgente: tag LOGO (con SIZE opzionale)
    /// → logo ridimensionato, tag CHART → grafico renderizzato. Senza testo leggibile si
    /// assume un solo tag LOGO di default e nessun grafico.
    /// </summary>
    public List<DocImageTag> ResolveImages(int sourceFileId, string? sourceExt, byte[]? logoBytes, string? logoExt, int userId) {
        var result = new List<DocImageTag>();
        var text = ReadDocxText(sourceFileId, sourceExt);
        List<(string Tag, int Scale)> logoTags;
        List<(string Tag, int Id, int Scale, string? Skin)> chartTags;
        try {
            // Without readable text, a default `<LOGO>` at scale 80 is assumed and no charts. DOC,
            // ODT, RTF and TXT sources therefore still get the plain logo tag.
            logoTags = text is null ? new List<(string, int)> { ("<LOGO>", 80) } : ParseLogoTags(text);
            chartTags = text is null ? new List<(string, int, int, string?)>() : ParseChartTags(text);
        } catch (global::System.Text.RegularExpressions.RegexMatchTimeoutException) {
            // On a regex timeout no images are returned at all, not even the logo.
            _log.LogWarning("Image tag scan timed out for file {File}", sourceFileId);
            return result;
        }
        // Il logo viene inserito solo se presente.
        if (logoBytes is { Length: > 0 }) {
            foreach (var (tag, scale) in logoTags) {
                // The box is scaled by scale/80. SIZE 100 gives 2_250_000 × 900_000 EMU and SIZE 1
                // gives 22_500 × 9_000. Max keeps each side at least 1.
                long lw = Math.Max(1L, LogoBox.Cx * scale / 80L);
                long lh = Math.Max(1L, LogoBox.Cy * scale / 80L);
                // The logo extension defaults to png when it is unknown.
                result.Add(new DocImageTag(tag, logoBytes, logoExt ?? "png", lw, lh));
            }
        }

        // Charts are added even when there is no logo.
        result.AddRange(RenderCharts(chartTags, userId));
        return result;
    }

    /// <summary>True se l'estensione e' apribile dal docbuilder.</summary>
    public static bool IsBuilderOpenable(string? ext) =>
        BuilderOpenable.Contains((ext ?? "").Trim().TrimStart('.'));

    /// <summary>Raccoglie i tag LOGO distinti (testo intero) con la propria dimensione
    /// (default 80, clamp 1-1000).</summary>
    internal static List<(string Tag, int Scale)> ParseLogoTags(string text) {
        var tags = new List<(string Tag, int Scale)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Duplicates are dropped by exact tag text, and the first occurrence fixes the order.
        foreach (Match m in LogoTagRx.Matches(text ?? "").ToList()) {
            // A SIZE that fails to parse falls back to 80. Otherwise it is clamped to 1-1000, so
            // SIZE=9999 becomes 1000.
            int scale = m.Groups[1].Success && TryParseDigits(m.Groups[1].Value, out int s)
                ? Math.Clamp(s, 1, 1000) : 80;
            if (seen.Add(m.Value)) tags.Add((m.Value, scale));
        }
        return tags;
    }

    /// <summary>Raccoglie i tag CHART distinti (testo intero): id + scala (default 80) + skin.</summary>
    internal static List<(string Tag, int Id, int Scale, string? Skin)> ParseChartTags(string text) {
        var tags = new List<(string Tag, int Id, int Scale, string? Skin)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in ChartTagRx.Matches(text ?? "").ToList()) {
            // The pattern allows at most nine digits, so the id always fits an int.
            if (!TryParseDigits(m.Groups[1].Value, out int id)) continue;
            if (!seen.Add(m.Value)) continue;
            string extra = m.Groups[2].Value;
            // SCALE is not clamped here. The renderer gets the parsed value and ChartSize clamps
            // it for layout. A missing or unparsable SCALE means 80.
            int scale = ScaleRx.Match(extra) is { Success: true } sm
                && TryParseDigits(sm.Groups[1].Value, out int parsedScale) ? parsedScale : 80;
            // The SKIN value stops at a comma or '>' and is trimmed. If it is absent, skin is
            // null.
            string? skin = SkinRx.Match(extra) is { Success: true } km ? km.Groups[1].Value.Trim() : null;
            tags.Add((m.Value, id, scale, skin));
        }
        return tags;
    }

    // Parser numerico senza FormatException: solo cifre, cultura invariante.
    private static bool TryParseDigits(string s, out int value) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Renderizza in serie i grafici dei tag CHART. I grafici non renderizzabili
    /// vengono scartati.
    /// </summary>
    private List<DocImageTag> RenderCharts(List<(string Tag, int Id, int Scale, string? Skin)> chartTags, int userId) {
        var produced = new List<DocImageTag>();

        // Charts are rendered one at a time. A throw or an empty PNG drops only that chart's
        // image.
        foreach (var (fullTag, chartId, scale, skin) in chartTags) {
            byte[]? png;
            try {
                png = _chart.Render(userId, chartId, scale, skin);
            } catch (Exception ex) {
                _log.LogWarning(ex, "Chart {Id} render failed", chartId);
                png = null;
            }
            if (png is { Length: > 0 }) {
                // Dimensione nel documento dalle proporzioni del PNG entro il limite scalato.
                var (w, h) = ChartSize(png, scale);
                produced.Add(new DocImageTag(fullTag, png, "png", w, h));
            }
        }
        return produced;
    }

    /// <summary>
    /// Dimensione (EMU) del grafico: limite CHART_BOX × scala/80, adattato alle proporzioni
    /// reali del PNG senza superare il limite. Senza PNG valido: limiti inalterati.
    /// </summary>
    internal static (long Width, long Height) ChartSize(byte[] png, int scalePercent) {
        // Zero or negative means 80, and anything else is clamped to 1-1000. At scale 80 the box
        // is 5_400_000 × 3_420_000 EMU.
        int pct = Math.Clamp(scalePercent <= 0 ? 80 : scalePercent, 1, 1000);
        long bw = Math.Max(1L, ChartBox.Cx * pct / 80L), bh = Math.Max(1L, ChartBox.Cy * pct / 80L);
        // Data shorter than a PNG header, or without the PNG signature, keeps the full box.
        if (png.Length < 24 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71) return (bw, bh);
        // Width and height are read big-endian from the IHDR chunk at bytes 16-23.
        uint iw = unchecked(((uint)png[16] << 24) | ((uint)png[17] << 16) | ((uint)png[18] << 8) | png[19]);
        uint ih = unchecked(((uint)png[20] << 24) | ((uint)png[21] << 16) | ((uint)png[22] << 8) | png[23]);
        if (iw == 0 || ih == 0) return (bw, bh);
        // Fit to width first. An 800×400 PNG at scale 80 gives aw 2_700_000, which is within bh,
        // so the result is 5_400_000 × 2_700_000.
        long aw = (long)Math.Round((double)bw * ih / iw);
        if (aw <= bh) return (bw, Math.Max(1L, aw));
        // Otherwise fit to height. A 400×400 PNG gives 3_420_000 × 3_420_000.
        long ah = (long)Math.Round((double)bh * iw / ih);
        return (Math.Max(1L, ah), bh);
    }

    /// <summary>
    /// Testo del sorgente (corpo, intestazioni e pie' di pagina) per cercare i tag immagine.
    /// Null se il formato non e' OOXML o il file non e' leggibile.
    /// </summary>
    private string? ReadDocxText(int fileId, string? ext) {
        var fmt = (ext ?? "").TrimStart('.').ToLowerInvariant();
        // Only these word formats are zip packages that this reader scans.
        if (fmt is not ("docx" or "docm" or "dotx" or "docxf")) return null;
        var bytes = _repo.LoadOnlyOfficeFileBytes(fileId, fmt);
        if (bytes is null) return null;
        try {
            using var ms = new MemoryStream(bytes.Bytes);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            var sb = new StringBuilder();
            foreach (var entry in zip.Entries) {
                var name = entry.FullName;
                // This covers the body and every header and footer part. Other parts, such as
                // footnotes, are not scanned.
                bool part = name == "word/document.xml"
                    || (name.StartsWith("word/header", StringComparison.Ordinal) && name.EndsWith(".xml", StringComparison.Ordinal))
                    || (name.StartsWith("word/footer", StringComparison.Ordinal) && name.EndsWith(".xml", StringComparison.Ordinal));
                if (!part) continue;
                using var rd = new StreamReader(entry.Open(), Encoding.UTF8);
                // The newline between parts keeps a CHART tag from matching across two parts,
                // because its pattern excludes newlines.
                sb.Append(OoxmlText.Flatten(rd.ReadToEnd())).Append('\n');
            }
            // A package with none of these parts yields null, just like an unreadable one.
            return sb.Length == 0 ? null : sb.ToString();
        } catch {
            // A corrupt archive or a read error also yields null, so the default-logo rule
            // applies.
            return null;
        }
    }
}
