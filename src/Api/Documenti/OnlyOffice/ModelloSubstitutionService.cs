/*
 * Stamps tags into a file attached to a module record by handing the OnlyOffice Document Builder a
 * script that is held briefly in memory. SubstituteAsync signs a URL for the source file, loads
 * the print logo, resolves image tags through DocSubstitutionService, builds the script and caches
 * it under the file and user ids. It then signs a second URL for the modello-script endpoint, runs
 * the builder and removes the cache entry; TakeScript reads that entry while it exists.
 * OnlyOfficeBuilder posts the URL to the server's docbuilder endpoint and downloads the first
 * output file, and on success the module file's content is replaced with it.
 */
using System.Data;
using Microsoft.Extensions.Caching.Memory;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>Stamps the tags of a <b>da-modello</b> file — a file attached to a module record —
/// after insert/replace, via the Document Builder (not the versioned revision path). Same tag
/// language as the revision path: <c>&lt;LOGO&gt;</c>/<c>&lt;LOGO,SIZE=%&gt;</c> and
/// <c>&lt;CHART=id,SCALE=%,SKIN=name&gt;</c>, plus the given text tags.</summary>
public sealed class ModelloSubstitutionService
{
    /// <summary>Formats the Document Builder can open and export back to OOXML.</summary>
    private static readonly HashSet<string> Substitutable = new(StringComparer.OrdinalIgnoreCase)
        { "doc", "docx", "rtf", "odt" };

    private readonly DocumentiRepository _repo;
    private readonly OnlyOfficeBuilder _builder;
    private readonly DocSubstitutionService _images;
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Holds each pending build script from its creation until the builder run ends.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly OnlyOfficeSettings _oo;
    private readonly ILogger<ModelloSubstitutionService> _log;

    public ModelloSubstitutionService(DocumentiRepository repo, OnlyOfficeBuilder builder,
        DocSubstitutionService images, IDbConnectionFactory db, IMemoryCache cache, IConfiguration cfg,
        ILogger<ModelloSubstitutionService> log)
    {
        _repo = repo;
        _builder = builder;
        _images = images;
        _db = db;
        _cache = cache;
        _oo = OnlyOfficeSettings.Load(cfg);
        _log = log;
    }

    public bool Enabled => _oo.IsEnabled;
    /// <summary>
    /// Narrower than the revision path's openable set: only doc, docx, rtf and odt, compared
    /// case-insensitively after spaces and leading dots are trimmed.
    /// </summary>
    public static bool IsSubstitutable(string ext) => Substitutable.Contains((ext ?? "").Trim().TrimStart('.'));

    /// <summary>Cache key of the run's build script, keyed by file id and user id.</summary>
    private static string ScriptCacheKey(int fileId, int userId) => "modello-script:" + fileId + ":" + userId;

    /// <summary>Stamps the tags in-place: the Document Builder replaces the module file with its
    /// substituted copy. Returns false (the caller keeps the file as is) when substitution is
    /// impossible (OnlyOffice off, not a substitutable file) or fails.</summary>
    public async Task<bool> SubstituteAsync(DocumentiModuleConfig module, int recordId, int idFile,
        IReadOnlyDictionary<string, string> tags, int userId, CancellationToken ct)
    {
        if (!_oo.IsEnabled) return false;
        try
        {
            // From here on, info.IdDocFile, not idFile, identifies the file in both tokens, the
            // image scan and the cache key.
            var info = _repo.GetOnlyOfficeFile(module, recordId, idFile, userId);
            if (info == null || !IsSubstitutable(info.Ext)) return false;
            // Normalised extension, e.g. " .DOCX" → "docx"; it goes into the source token and
            // decides whether ResolveImages can scan the package.
            string ext = info.Ext.Trim().TrimStart('.').ToLowerInvariant();
            // Both tokens share one expiry: the configured TTL, but never under 5 minutes.
            long expires = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
            // Source file URL the Document Builder opens.
            var fileToken = new OnlyOfficeFileToken(0, 0, info.IdDocFile, ext, userId, false, expires);
            string imagingUrl = _oo.BackendPublicUrl.TrimEnd('/') + "/api/documenti/onlyoffice/file?t="
                + Uri.EscapeDataString(OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret));
            // The logo is always stamped when configured.
            byte[] logoBytes; string logoExt;
            // The connection is held only while the logo is loaded.
            using (var conn = _db.Create()) (logoBytes, logoExt) = DocSubstitutionLoader.LoadPrintLogo(conn);
            // For a doc, rtf or odt source the package can't be scanned, so only the plain <LOGO>
            // tag at 80% is resolved and no charts.
            var images = _images.ResolveImages(info.IdDocFile, ext, logoBytes, logoExt, userId);
            string script = DocSubstitutionScript.Build(imagingUrl, tags, images);
            // The script must be cached before the builder runs; the 10-minute expiry bounds the
            // entry if removal never happens, and a second run for the same file and user replaces
            // it.
            _cache.Set(ScriptCacheKey(info.IdDocFile, userId), script, TimeSpan.FromMinutes(10));
            // Marked with extension "js", this token carries the same file and user as the cache
            // key.
            var scriptToken = new OnlyOfficeFileToken(0, 0, info.IdDocFile, "js", userId, false, expires);
            string scriptUrl = _oo.BackendPublicUrl.TrimEnd('/') + "/api/documenti/onlyoffice/modello-script?t="
                + Uri.EscapeDataString(OnlyOfficeJwt.Sign(scriptToken.ToPayload(), _oo.Secret));
            byte[] result;
            // The cache entry is removed whether the run returns output, returns nothing or
            // throws.
            try { result = await _builder.RunAsync(_oo, scriptUrl, ct); }
            finally { _cache.Remove(ScriptCacheKey(info.IdDocFile, userId)); }
            if (result == null || result.Length == 0)
            {
                _log.LogWarning("Da-modello substitution produced no output for file {File}", idFile);
                return false;
            }
            // The content is replaced with the builder's output, passed with a .docx extension
            // whatever the source format.
            _repo.ReplaceBlob(idFile, result, ".docx");
            return true;
        }
        catch (Exception ex) { _log.LogWarning(ex, "Da-modello substitution failed for file {File}", idFile); return false; }
    }

    /// <summary>The cached build script for the file and user, or null when none is pending.</summary>
    public string TakeScript(int fileId, int userId)
        => _cache.TryGetValue(ScriptCacheKey(fileId, userId), out string s) ? s : null;
}

/// <summary>Client for the OnlyOffice Document Builder endpoint, shared by the revision-substitution
/// and da-modello-substitution services. The builder script fetches the source itself. Returns the
/// substituted docx bytes, or null on any failure (the caller keeps the source as is and logs).</summary>
public sealed class OnlyOfficeBuilder
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<OnlyOfficeBuilder> _log;

    public OnlyOfficeBuilder(IHttpClientFactory httpFactory, ILogger<OnlyOfficeBuilder> log)
    { _httpFactory = httpFactory; _log = log; }

    /// <summary>
    /// Returns null on every failure (disabled settings, HTTP errors, a non-zero error code,
    /// missing output urls, a failed download), logging the exceptions instead of throwing them.
    /// </summary>
    public async Task<byte[]> RunAsync(OnlyOfficeSettings oo, string scriptUrl, CancellationToken ct)
    {
        if (!oo.IsEnabled) return null;
        try
        {
            // Input: {"async":false,"url":"<script url>"} as compact JSON; with JWT enabled the
            // token is added to the body and sent as bearer header.
            var inner = new { @async = false, url = scriptUrl };
            string payload = System.Text.Json.JsonSerializer.Serialize(inner);
            // With JWT on, the token signs the same async/url pair and is sent both inside the
            // body and as a bearer header.
            string jwt = oo.JwtEnabled ? OnlyOfficeJwt.Sign(inner, oo.Secret) : null;
            if (jwt != null) payload = System.Text.Json.JsonSerializer.Serialize(new { @async = false, url = scriptUrl, token = jwt });

            string endpoint = oo.DocumentServerUrl.TrimEnd('/') + "/docbuilder";
            using var http = _httpFactory.CreateClient();
            // HttpClient.Timeout applies to each request on this client: the build call and the
            // output download.
            http.Timeout = TimeSpan.FromSeconds(90);
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            { Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json") };
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (jwt != null) req.Headers.Authorization
                = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwt);
            using var resp = await http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a numeric, non-zero error field means failure; a missing or non-numeric one
            // lets the run go on.
            if (root.TryGetProperty("error", out var err) && err.ValueKind == System.Text.Json.JsonValueKind.Number
                && err.GetInt32() != 0)
            { _log.LogWarning("OnlyOffice docbuilder returned error {Error}", err.GetInt32()); return null; }
            if (!root.TryGetProperty("urls", out var urls) || urls.ValueKind != System.Text.Json.JsonValueKind.Object)
            { _log.LogWarning("OnlyOffice docbuilder returned no output urls: {Json}", json); return null; }
            string outUrl = null;
            // Only the first property of urls is used; a non-string value makes GetString throw,
            // which ends in the catch and returns null.
            foreach (var p in urls.EnumerateObject()) { outUrl = p.Value.GetString(); break; }
            if (string.IsNullOrEmpty(outUrl)) return null;
            // The output is downloaded with the same client, but without the bearer header.
            return await http.GetByteArrayAsync(outUrl, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OnlyOffice docbuilder run failed");
            return null;
        }
    }
}
