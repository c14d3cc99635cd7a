namespace Syrilio.Evento;

using Syrilio.Common;

// stato e informazioni pubbliche di un evento, ricerca sul GUID. Il GUID indica
// l'evento direttamente, quindi nessun ID_TEMPLATE_EVENTO nella query: si legge
// l'evento se la testata ha SUPPORT_PUBLIC_INFO = 'Y'.
// Testi dal token del modello, default altrimenti. found=false se manca il GUID o
// non esiste.
public sealed record PublicInfoRow(string NroEvento, string? StatusDescription, string? Notes);
public sealed record PublicStatoResult(bool Found, string NroEvento, string? StatusDescription, string? Notes, string? Message);
public sealed record PublicStatoConfig(string Title);

public sealed class PublicInfoService
{
    private readonly IPublicInfoRepository _repo;
    private readonly IQbwUrlTokenRepository _tokens;
    private readonly IModelloReader _modelli;

    public PublicInfoService(IPublicInfoRepository repo, IQbwUrlTokenRepository tokens,
        IModelloReader modelli)
    { _repo = repo; _tokens = tokens; _modelli = modelli; }

    // titolo della pagina: il token del modello se il modello supporta le informazioni
    // pubbliche, default altrimenti
    public PublicStatoConfig Config(int modelloId)
    {
        var w = _modelli.Get(modelloId);
        return new PublicStatoConfig(w != null && w.SupportPublicInfo
            ? TextsFor(modelloId).ConsultazionePublicInfoTitle
            : UrlTokenConfig.Defaults().ConsultazionePublicInfoTitle);
    }

    /// <summary>
    /// Shared result for every miss; NroEvento is null despite its non-nullable type.
    /// </summary>
    private static readonly PublicStatoResult NotFound = new(false, null!, null, null, null);

    public PublicStatoResult Search(int modelloId, string? code)
    {
        // The code is trimmed, so surrounding whitespace still finds the event; null or blank
        // returns NotFound without querying.
        var g = code?.Trim();
        if (string.IsNullOrEmpty(g)) return NotFound;
        var row = _repo.FindByGuid(g);
        if (row == null) return NotFound;
        // Texts come from the requested modelloId, which the lookup does not check against the
        // event's own template. Every "[NRO_EVENTO]" in the description is replaced by the event
        // number.
        var message = TextsFor(modelloId).ConsultazionePublicInfoDescription.Replace("[NRO_EVENTO]", row.NroEvento ?? string.Empty);
        return new PublicStatoResult(true, row.NroEvento, row.StatusDescription, row.Notes, message);
    }

    private UrlTokenConfig TextsFor(int modelloId)
    {
        var tok = _tokens.GetByModello(modelloId);
        // Without a token for the template, the default texts are used.
        return tok != null ? UrlTokenInfoContent.Parse(tok.Value.Item2) : UrlTokenConfig.Defaults();
    }
}
