using System.Globalization;
using Microsoft.Extensions.Configuration;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.User;

namespace Syrilio.Api.Documenti.OnlyOffice;

/// <summary>
/// Apertura in OnlyOffice del file di una sezione documentale: checkout all'apertura in modifica
/// e conversione dei formati legacy in OOXML
/// (<see cref="PrepareEditAsync"/>/<see cref="ConvertUploadedIfLegacyAsync"/>).
/// </summary>
public sealed class AltriFileOnlyOfficeService
{
    readonly Syrilio.Documenti.DocumentiRepository _repo;
    readonly OnlyOfficeConverter _converter;
    readonly IConfiguration _cfg;

    public AltriFileOnlyOfficeService(
        Syrilio.Documenti.DocumentiRepository repo,
        OnlyOfficeConverter converter,
        IConfiguration cfg)
    {
        _repo = repo;
        _converter = converter;
        _cfg = cfg;
    }

    /// <summary>
    /// Config payload per il file del doc (null = file non trovato/non idoneo alla sezione).
    /// Ritorna oggetto con <c>Enabled=false</c> se OnlyOffice non è configurato,
    /// <c>Unsupported=true</c> se l'estensione non è apribile.
    /// </summary>
    public async Task<object?> BuildConfigAsync(
        Syrilio.Documenti.DocumentiModuleConfig module,
        int recordId, int idFile,
        string? mode, bool embedded, Utente user, bool canEdit,
        CancellationToken ct)
    {
        var oo = OnlyOfficeSettings.Load(_cfg);
        if (!oo.IsEnabled)
            return new { Enabled = false };

        // Null means the file does not belong to this record or section for the user, and the
        // caller gets null rather than a disabled config.
        var info = _repo.GetOnlyOfficeFile(module, recordId, idFile, user.Id);
        if (info is null) return null;

        // Solo edit: checkout lazy all'apertura.
        var wantEdit = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);
        // The checkout is taken only when edit is actually wanted and allowed; after it succeeds,
        // the file info is read again so CheckedOutByMe reflects the lock.
        if (wantEdit && canEdit && oo.EditEnabled && !info.CheckedOutByMe)
        {
            if (_repo.AcquireCheckout(info.IdDocFile, user.Id))
                info = _repo.GetOnlyOfficeFile(module, recordId, idFile, user.Id) ?? info;
        }

        // In modifica un'estensione legacy viene convertita in OOXML prima dell'apertura.
        var effectiveEdit = wantEdit && canEdit && oo.EditEnabled && info.CheckedOutByMe;
        DocConversionResult? conversione = null;
        // The conversion runs only for an edit session, so viewing a legacy file never rewrites
        // the stored blob.
        if (effectiveEdit && OnlyOfficeConvert.LegacyToOoxml(info.Ext) is not null)
        {
            conversione = await UpgradeAsync(oo, idFile, info, user.Id, ct);
            // When conversion fails, the lock taken above is released and the payload falls back
            // to view mode, which shows up as ReadOnlyFallback.
            if (conversione is { Fallita: true })
            {
                // senza conversione la modifica è rifiutata e il checkout rilasciato
                _repo.ReleaseCheckoutById(idFile, user.Id);
                effectiveEdit = false;
            }
            // Read again because a successful conversion changes the extension and size of the
            // stored file.
            info = _repo.GetOnlyOfficeFile(module, recordId, idFile, user.Id) ?? info;
        }

        // The openable check uses the extension after conversion, e.g. a converted file is checked
        // with its new extension.
        if (!OnlyOfficeConfigBuilder.IsOpenable(info.Ext))
            return new { Enabled = false, Unsupported = true };

        return BuildPayload(oo, info.IdDocFile, info.Ext, info.Title, info.Size, user,
            embedded, effectiveEdit, wantEdit, conversione);
    }

    /// <summary>Config in sola lettura per un file già individuato.
    /// Se l'estensione non è apribile ritorna un oggetto con <c>Unsupported=true</c>.</summary>
    public object? BuildViewConfigForFile(
        int idDocFile, string ext, string title, long size,
        Utente user, bool embedded)
    {
        var oo = OnlyOfficeSettings.Load(_cfg);
        if (!oo.IsEnabled) return new { Enabled = false };
        if (!OnlyOfficeConfigBuilder.IsOpenable(ext))
            return new { Enabled = false, Unsupported = true };
        return BuildPayload(oo, idDocFile, ext, title, size, user, embedded,
            effectiveEdit: false, wantEdit: false, conversione: null);
    }

    object BuildPayload(
        OnlyOfficeSettings oo, int idDocFile, string ext, string title, long size,
        Utente user, bool embedded, bool effectiveEdit, bool wantEdit,
        DocConversionResult? conversione)
    {
        var exp = DateTimeOffset.UtcNow.AddMinutes(oo.TokenTtlMinutes).ToUnixTimeSeconds();
        // The token carries the edit flag, so the callback URL is usable only when the token
        // allows editing.
        var tok = new OnlyOfficeFileToken(0, 0, idDocFile, ext, user.Id, effectiveEdit, exp);
        var tokenStr = OnlyOfficeJwt.Sign(tok.ToPayload(), oo.Secret);

        var backend = oo.BackendPublicUrl.TrimEnd('/');
        var downloadUrl = $"{backend}/api/documenti/onlyoffice/file?t={Uri.EscapeDataString(tokenStr)}";
        // A null callback keeps the Document Server from saving back in view mode.
        var callbackUrl = effectiveEdit
            ? $"{backend}/api/comunicazioni/onlyoffice/callback?t={Uri.EscapeDataString(tokenStr)}"
            : null;

        var fileInfo = new OnlyOfficeFileInfo(
            FileId: idDocFile,
            Extension: ext,
            Fonte: string.IsNullOrWhiteSpace(title) ? $"Documento {idDocFile}" : title,
            Checkout: false,
            CacheKey: $"{idDocFile}:{size}");

        var userName = user.DescrUtente ?? user.CodUtente ?? "utente";
        var editorConfig = OnlyOfficeConfigBuilder.BuildConfig(
            file: fileInfo, fileUrl: downloadUrl, callbackUrl: callbackUrl,
            edit: effectiveEdit, userId: user.Id, userName: userName,
            embedded: embedded, downloadEnabled: true);

        // The editor config is signed only when JWT is enabled; otherwise Token is null.
        var signedToken = oo.JwtEnabled ? OnlyOfficeJwt.Sign(editorConfig, oo.Secret) : null;
        return new
        {
            Enabled = true,
            DocsApiUrl = oo.DocsApiUrl,
            Mode = effectiveEdit ? "edit" : "view",
            RequestedEdit = wantEdit,
            ReadOnlyFallback = wantEdit && !effectiveEdit,
            Conversion = conversione,
            EditorConfig = editorConfig,
            Token = signedToken,
        };
    }

    /// <summary>
    /// Converte in OOXML il file del doc se ha un'estensione legacy (null se nessun upgrade necessario).
    /// <c>Fallita = true</c>: il file non viene sostituito.
    /// </summary>
    public async Task<DocConversionResult?> ConvertUploadedIfLegacyAsync(
        Syrilio.Documenti.DocumentiModuleConfig module,
        int recordId, int idFile, int userId, CancellationToken ct)
    {
        var oo = OnlyOfficeSettings.Load(_cfg);
        if (!oo.IsEnabled) return null;
        var info = _repo.GetOnlyOfficeFile(module, recordId, idFile, userId);
        if (info is null || OnlyOfficeConvert.LegacyToOoxml(info.Ext) is null) return null;
        return await UpgradeAsync(oo, idFile, info, userId, ct);
    }

    /// <summary>
    /// Prepara il file di lavoro del doc prima che Document Server lo apra per la modifica.
    /// Ritorna il risultato della conversione (null se nessun upgrade necessario);
    /// se fallita il checkout viene rilasciato.
    /// </summary>
    public async Task<DocConversionResult?> PrepareEditAsync(
        Syrilio.Documenti.DocumentiModuleConfig module,
        int recordId, int idFile, int userId, bool releaseCheckoutOnError, CancellationToken ct)
    {
        // Unlike BuildConfigAsync, this path does not take the checkout; it releases it when
        // conversion fails, and when preparation throws if the caller took it for this request.
        DocConversionResult? conversione;
        try
        {
            conversione = await ConvertUploadedIfLegacyAsync(module, recordId, idFile, userId, ct);
        }
        catch
        {
            if (releaseCheckoutOnError) _repo.ReleaseCheckoutById(idFile, userId);
            throw;
        }
        if (conversione is { Fallita: true })
            _repo.ReleaseCheckoutById(idFile, userId);
        return conversione;
    }

    // Converte in OOXML e sostituisce il file con il risultato;
    // se il convertitore non restituisce nulla la conversione è fallita.
    async Task<DocConversionResult> UpgradeAsync(
        OnlyOfficeSettings oo, int idFile,
        Syrilio.Documenti.AltriFileOnlyOfficeInfo info, int userId, CancellationToken ct)
    {
        // The caller has already checked that a legacy target exists, so the result is never null
        // here.
        var target = OnlyOfficeConvert.LegacyToOoxml(info.Ext)!;
        var from = info.Ext.Trim().TrimStart('.').ToLowerInvariant();
        var bytes = await _converter.ConvertStoredFileAsync(
            oo, info.IdDocFile, info.Ext, target, info.Title,
            info.Size.ToString(CultureInfo.InvariantCulture), userId, ct);
        if (bytes is null)
            return new DocConversionResult(from, target, info.Title, Fallita: true);
        // The stored blob is replaced only on success and the extension changes to the target, so
        // a failure leaves the original file untouched.
        _repo.ReplaceBlob(idFile, bytes, "." + target);
        return new DocConversionResult(from, target, info.Title, Fallita: false);
    }
}
