/*
 * Prepares a UrlTokenConfig for storage. Normalize forces the two choice fields to allowed values
 * and reduces the custom slug to lowercase ASCII with dashes. ValidateContent throws a validation
 * error on the first rule that fails. SerializeChecked serializes and then enforces the length
 * cap.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Regole dei link: normalizzazione e validazione della configurazione che il
/// wizard legge.
/// </summary>
public static class UrlTokenRules
{
    /// <summary>
    /// Counted in characters of the serialized JSON, with keys included, not in bytes.
    /// </summary>
    public const int InfoContentMaxLength = 2048;
    public const int CustomSlugMaxLength = 60;

    /// <summary>
    /// The match is exact and case-sensitive, so "MandatoryOnly" or null become "all", and anything
    /// except "Up" becomes "Down".
    /// </summary>
    public static UrlTokenConfig Normalize(UrlTokenConfig c) => c with
    {
        CustomdataViewMode = c.CustomdataViewMode == "mandatoryOnly" ? "mandatoryOnly" : "all",
        PositionButtonCreaEvento = c.PositionButtonCreaEvento == "Up" ? "Up" : "Down",
        CustomSlug = Slugify(c.CustomSlug),
    };

    /// <summary>
    /// Example: " Città di Roma! " is trimmed and lowercased. "à" is not ASCII, so it acts as a
    /// separator, and the result is "citt-di-roma".
    /// </summary>
    public static string? Slugify(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new System.Text.StringBuilder(raw.Length);
        var prevDash = false;
        foreach (var ch in raw.Trim().ToLowerInvariant())
        {
            // Each run of other characters becomes one dash. A leading run adds nothing because sb
            // is still empty.
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                sb.Append(ch);
                prevDash = false;
            }
            else if (!prevDash && sb.Length > 0)
            {
                sb.Append('-');
                prevDash = true;
            }
        }
        // Removes a dash left by trailing non-alphanumeric characters.
        var s = sb.ToString().Trim('-');
        // Cutting at 60 can end on a dash, so it is trimmed again and the slug can end up shorter
        // than 60.
        if (s.Length > CustomSlugMaxLength) s = s[..CustomSlugMaxLength].Trim('-');
        // Input with no ASCII letters or digits gives null, the same as blank input.
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// [NRO_EVENTO] è obbligatorio nel messaggio di conferma; con la
    /// consultazione pubblica anche [GUID] nel testo informativo.
    /// </summary>
    public static void ValidateContent(UrlTokenConfig c, bool supportsPublicInfo)
    {
        // Checks run in order and use case-sensitive ordinal Contains, so "[nro_evento]" fails.
        if (!c.ContenutoMessaggioConferma.Contains("[NRO_EVENTO]"))
            throw ApiException.Validation("contenutoMessaggioConferma",
                "È necessario includere il tag [NRO_EVENTO] nel testo.");
        if (c.RedirectUrl is { Length: > 0 } u && !u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            throw ApiException.Validation("redirectUrl", "L'URL deve iniziare per \"http\".");
        if (c.ChiusuraAutomatica && string.IsNullOrWhiteSpace(c.EventoClosureEsito))
            throw ApiException.Validation("eventoClosureEsito", "L'esito per la chiusura automatica deve essere definito.");
        // The [GUID] rule applies only when the caller says public info is supported.
        if (supportsPublicInfo && !c.GuidInfoDescriptionText.Contains("[GUID]"))
            throw ApiException.Validation("guidInfoDescriptionText",
                "È necessario includere il tag [GUID] nel testo.");
    }

    /// <summary>
    /// Serializza e rifiuta una configurazione oltre <see cref="InfoContentMaxLength"/> caratteri.
    /// </summary>
    public static string SerializeChecked(UrlTokenConfig c, int mainId)
    {
        var json = UrlTokenInfoContent.Serialize(c, mainId);
        // The limit is checked after serialization, so key names and escapes count toward it.
        if (json.Length > InfoContentMaxLength)
            throw ApiException.Validation("config",
                $"La configurazione è troppo lunga ({json.Length} caratteri): accorcia i testi, "
                + $"il limite è {InfoContentMaxLength}.");
        return json;
    }
}
