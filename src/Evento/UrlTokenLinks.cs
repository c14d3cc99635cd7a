namespace Syrilio.Evento;

/// <summary>
/// Composizione dei link: il wizard e la consultazione pubblica.
/// </summary>
public static class UrlTokenLinks
{
    /// <param name="baseUrl">URL di base già normalizzato con trailing slash.</param>
    /// <param name="token">Il guid, oppure il CUSTOM_SLUG se impostato.</param>
    public static string Wizard(string baseUrl, string token) => baseUrl + "web/" + token;

    /// <param name="baseUrl">URL di base già normalizzato con trailing slash.</param>
    public static string PublicInfo(string baseUrl, int modelloId) => $"{baseUrl}p/{modelloId}";
}
