// Sostituzione dei tag sul file modello Altri File: lo script di sostituzione (tag e
// immagini) viene eseguito dal docbuilder OnlyOffice e il risultato sovrascrive il file modello.

using System.Collections.Generic;
using System.Data;
using System.Net.Http.Headers;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>
/// Substitutes tags in an Altri File template through the docbuilder and overwrites the stored blob
/// with the result.
/// </summary>
public sealed class ModelloSubstitutionService {
    // Formati del file modello che il docbuilder puo' riscrivere con la sostituzione.
    private static readonly HashSet<string> Substitutable = new(StringComparer.OrdinalIgnoreCase) {
        "doc", "docx", "rtf", "odt"
    };

    private readonly DocumentiRepository _repo;
    private readonly OnlyOfficeBuilder _builder;
    private readonly DocSubstitutionService _images;
    private readonly IDbConnectionFactory _db;
    private readonly IMemoryCache _cache;
    private readonly OnlyOfficeSettings _oo;
    private readonly ILogger<ModelloSubstitutionService> _log;

    public ModelloSubstitutionService(
        DocumentiRepository repo,
        OnlyOfficeBuilder builder,
        DocSubstitutionService images,
        IDbConnectionFactory db,
        IMemoryCache cache,
        IConfiguration cfg,
        ILogger<ModelloSubstitutionService> log) {
        _repo = repo;
        _builder = builder;
        _images = images;
        _db = db;
        _cache = cache;
        _oo = OnlyOfficeSettings.Load(cfg);
        _log = log;
    }

    public bool Enabled => _oo.IsEnabled;

    /// <summary>True se l'estensione del file-modello Altri File e' sostituibile
    /// (DOC/DOCX/RTF/ODT).</summary>
    public static bool IsSubstitutable(string? ext) =>
        Substitutable.Contains((ext ?? "").Trim().TrimStart('.'));

    /// <summary>
    /// There is one cache entry per file and user. The modello-script endpoint reads it through
    /// TakeScript.
    /// </summary>
    private static string ScriptCacheKey(int fileId, int userId) => $"modello-script:{fileId}:{userId}";

    /// <summary>
    /// Sostituisce i tag del file modello Altri File idFile (scope+record del modulo
    /// mod) con i valori in tags, sovrascrivendo il blob del DB. Ritorna true se il file
    /// e' stato riscritto; false se OnlyOffice disabilitato, file non trovato o formato
    /// non sostituibile, nessun output o errore (caller apre il file cosi' com'e').
    /// </summary>
    public async Task<bool> SubstituteAsync(
        DocumentiModuleConfig module, int recordId, int idFile,
        IReadOnlyDictionary<string, string> tags, int userId, CancellationToken ct) {
        if (!_oo.IsEnabled) return false;
        try {
            var info = _repo.GetOnlyOfficeFile(module, recordId, idFile, userId);
            if (info is null || !IsSubstitutable(info.Ext)) return false;
            // The normalised extension is used for both the token and the image scan.
            var fmt = info.Ext.Trim().TrimStart('.').ToLowerInvariant();

            var exp = DateTimeOffset.UtcNow.AddMinutes(Math.Max(5, _oo.TokenTtlMinutes)).ToUnixTimeSeconds();
            var fileToken = new OnlyOfficeFileToken(
                0, 0, info.IdDocFile, fmt, userId,
                false, exp);
            var tok = OnlyOfficeJwt.Sign(fileToken.ToPayload(), _oo.Secret);
            var scriptUrl = _oo.BackendPublicUrl.TrimEnd('/')
                + "/api/documenti/onlyoffice/file?t=" + Uri.EscapeDataString(tok);

            // The print logo is loaded on its own connection, which is closed before the slower
            // image and builder work.
            byte[]? logoBytes;
            string? logoExt;
            using (IDbConnection con = _db.Create()) {
                (logoBytes, logoExt) = DocSubstitutionLoader.LoadPrintLogo(con);
            }

            // Only DOCX sources are scanned for image tags. DOC, RTF and ODT get the default logo
            // only.
            var images = _images.ResolveImages(
                info.IdDocFile, fmt, logoBytes, logoExt, userId);

            var script = DocSubstitutionScript.Build(scriptUrl, tags, images);
            // The script is cached so the builder can fetch it by URL. The 10-minute TTL bounds
            // its life if removal never runs.
            _cache.Set(ScriptCacheKey(info.IdDocFile, userId), script, TimeSpan.FromMinutes(10));
            // A separate token with extension "js" serves the script endpoint, with the same
            // expiry.
            var tokScript = new OnlyOfficeFileToken(0, 0, info.IdDocFile, "js", userId, false, exp);
            var modScriptUrl = _oo.BackendPublicUrl.TrimEnd('/')
                + "/api/documenti/onlyoffice/modello-script?t=" + Uri.EscapeDataString(OnlyOfficeJwt.Sign(tokScript.ToPayload(), _oo.Secret));
            byte[]? bytes;
            try {
                bytes = await _builder.RunAsync(_oo, modScriptUrl, ct).ConfigureAwait(false);
            } finally {
                // The entry is removed whether the builder succeeds, fails or is cancelled, so the
                // script lives only for this run.
                _cache.Remove(ScriptCacheKey(info.IdDocFile, userId));
            }
            if (bytes is null || bytes.Length == 0) {
                _log.LogWarning("Da-modello substitution produced no output for file {File}", idFile);
                return false;
            }
            // The output is always stored as .docx, whatever the source format.
            _repo.ReplaceBlob(idFile, bytes, ".docx");
            return true;
        } catch (Exception ex) {
            // Any exception is logged and reported as false, so the caller opens the file as it
            // is.
            _log.LogWarning(ex, "Da-modello substitution failed for file {File}", idFile);
            return false;
        }
    }

    /// <summary>Ritorna lo script per fileId/user o null se scaduto/assente (TTL 10min).</summary>
    public string? TakeScript(int fileId, int userId) {
        var key = ScriptCacheKey(fileId, userId);
        // This reads without removing. SubstituteAsync removes the entry after the run.
        if (_cache.TryGetValue(key, out string? script)) return script;
        return null;
    }
}
