using Microsoft.Extensions.Configuration;

namespace Syrilio.Documenti.OnlyOffice;

/// <summary>Impostazioni del Document Server OnlyOffice (appsettings "OnlyOffice").</summary>
public sealed class OnlyOfficeSettings
{
    /// <summary>Base URL del Document Server (es. http://host.docker.internal:10500).</summary>
    public string DocumentServerUrl { get; init; } = "";
    /// <summary>Secret HMAC condiviso per firmare config e callback (JWT del DS attivo).</summary>
    public string Secret { get; init; } = "";
    /// <summary>Abilita la firma JWT della config (default = true se Secret impostato).</summary>
    public bool JwtEnabled { get; init; }
    /// <summary>Base URL pubblico del backend, raggiungibile dal container del DS
    /// (es. http://host.docker.internal:5055). Usata per document.url e callbackUrl.</summary>
    public string BackendPublicUrl { get; init; } = "";
    /// <summary>Abilita il checkout/modifica dei documenti da OnlyOffice.</summary>
    public bool EditEnabled { get; init; }
    /// <summary>Durata token firmati per download/callback, in minuti.</summary>
    public int TokenTtlMinutes { get; init; } = 720;
    /// <summary>
    /// Both the server URL and the secret must be non-blank for the integration to be active; a
    /// blank secret disables it even when the URL is set.
    /// </summary>
    public bool IsEnabled => !string.IsNullOrWhiteSpace(DocumentServerUrl)
                             && !string.IsNullOrWhiteSpace(Secret);
    /// <summary>URL dell'api.js servita dal Document Server.</summary>
    public string DocsApiUrl => DocumentServerUrl.TrimEnd('/') + "/web-apps/apps/api/documents/api.js";

    public static OnlyOfficeSettings Load(Microsoft.Extensions.Configuration.IConfiguration cfg)
    {
        var s = cfg.GetSection("OnlyOffice");
        var secret = s["Secret"] ?? "";
        return new OnlyOfficeSettings
        {
            DocumentServerUrl = s["DocumentServerUrl"] ?? "",
            Secret = secret,
            JwtEnabled = s.GetValue("JwtEnabled", !string.IsNullOrWhiteSpace(secret)),
            BackendPublicUrl = s["BackendPublicUrl"] ?? "",
            EditEnabled = s.GetValue("EditEnabled", false),
            TokenTtlMinutes = s.GetValue("TokenTtlMinutes", 720)
        };
    }
}
