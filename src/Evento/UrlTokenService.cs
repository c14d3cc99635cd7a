using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Tab "Link": link wizard + link consultazione pubblica + INFO_CONTENT.
/// </summary>
public sealed record WebLinkResult(
    UrlTokenConfig Config,
    string? Guid,
    string? WizardUrl,
    string PublicInfoUrl,
    bool ChiusuraAutomaticaCompatible = true);

public sealed class UrlTokenService
{
    private readonly IQbwUrlTokenRepository _repo;

    public UrlTokenService(IQbwUrlTokenRepository repo) => _repo = repo;

    public WebLinkResult GetForModello(int modelloId, string baseUrl)
    {
        var row = _repo.GetByModello(modelloId);
        // No stored row yet: defaults with no guid or wizard link, but the public info URL is
        // still returned because it depends only on modelloId.
        if (row is null)
            return new WebLinkResult(UrlTokenConfig.Defaults(), null, null,
                UrlTokenLinks.PublicInfo(baseUrl, modelloId));
        var cfg = UrlTokenInfoContent.Parse(row.Value.InfoContent);
        return Build(modelloId, cfg, row.Value.Guid, baseUrl);
    }

    /// <param name="force">
    /// Riusa un CUSTOM_SLUG già in uso da un'altra riga liberando quella;
    /// senza, la collisione è un errore di validazione.
    /// </param>
    public WebLinkResult SaveForModello(int modelloId, UrlTokenConfig cfg, string baseUrl,
        bool force = false)
    {
        cfg = UrlTokenRules.Normalize(cfg);
        // Collisione di nome: lo slug deve restare univoco tra tutti i rami.
        if (cfg.CustomSlug is { Length: > 0 } slug)
        {
            // Checked after Normalize, so the comparison uses the slug as it will be stored.
            var owner = _repo.SlugOwner(slug);
            if (owner is int other && other != modelloId)
            {
                if (!force)
                    throw ApiException.Validation("customSlug",
                        $"Il nome \"{slug}\" è già usato da un altro link.");
                // The other row is rewritten before this one is saved, so the slug is never held
                // by two rows once both writes have finished.
                if (_repo.GetByModello(other) is { } sharing)
                {
                    // force: lo slug viene tolto dall'INFO_CONTENT del vecchio titolare.
                    var stripped = UrlTokenInfoContent.Parse(sharing.InfoContent) with
                    {
                        CustomSlug = null,
                    };
                    // Serialize is used here, not SerializeChecked, so a slug can be removed from
                    // an older row even if it is over the length limit.
                    _repo.SaveForModello(other, UrlTokenInfoContent.Serialize(stripped, other));
                }
            }
        }
        var json = UrlTokenRules.SerializeChecked(cfg, modelloId);
        var guid = _repo.SaveForModello(modelloId, json);
        return Build(modelloId, cfg, guid, baseUrl);
    }

    private static WebLinkResult Build(int modelloId, UrlTokenConfig cfg, string guid, string baseUrl) =>
        new(cfg, guid, UrlTokenLinks.Wizard(baseUrl, cfg.CustomSlug ?? guid),
            UrlTokenLinks.PublicInfo(baseUrl, modelloId));
}
