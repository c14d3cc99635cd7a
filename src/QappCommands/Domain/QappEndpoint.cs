using System.Globalization;
using Syrilio.QappLaunch;

namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Addresses of a QApp built on its WEBURL: the handler called server to server (mode P, A, N or
/// D), the login page opened in a popup, tab or browser, and the check that an address the QApp
/// hands back stays on its own origin. A WEBURL that is not an absolute http(s) address gives none.
/// </summary>
public static class QappEndpoint
{
    /// <summary>Scheme, host and port of the WEBURL, e.g. "https://qapp.local:8443".</summary>
    public static string? Origin(string? webUrl)
        => Parse(webUrl) is { } uri ? uri.GetLeftPart(UriPartial.Authority) : null;

    /// <summary>WEBURL + CMD=LOGIN&amp;TKN= + &amp;QAPP_CMD= + &amp;MAIN_ID= + &amp;mode=, the values escaped.</summary>
    public static Uri? HandlerUri(string? webUrl, string urlCommand, string mainId, string token, string mode)
    {
        if (Parse(webUrl) is null) return null;
        var text = webUrl!.Trim();
        return new Uri(text + QappLaunchUrl.Separator(text)
            + "CMD=LOGIN&TKN=" + Uri.EscapeDataString(token ?? "")
            + "&QAPP_CMD=" + Uri.EscapeDataString(urlCommand ?? "")
            + "&MAIN_ID=" + Uri.EscapeDataString(mainId ?? "")
            + "&mode=" + Uri.EscapeDataString(mode ?? ""));
    }

    /// <summary>
    /// The command page with a fresh token (QappLaunchUrl.ComposeCommand). The same page serves a
    /// popup or tab (embedded) and a browser window.
    /// </summary>
    public static string LoginUrl(string? webUrl, string token, string urlCommand, string mainId, bool embedded)
        => QappLaunchUrl.ComposeCommand((webUrl ?? "").Trim(), token, urlCommand, mainId);

    /// <summary>The address, taken relative to the WEBURL, when it has the same origin; else null.</summary>
    public static Uri? SameOriginUrl(string? webUrl, string? url)
    {
        if (Parse(webUrl) is not { } root || string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(root, url.Trim(), out var target)) return null;
        return Origin(target.AbsoluteUri) == root.GetLeftPart(UriPartial.Authority) ? target : null;
    }

    private static Uri? Parse(string? webUrl)
        => Uri.TryCreate(webUrl?.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri : null;
}

/// <summary>
/// MAIN_ID sent to the QApp: a record id, with its qualifier joined by "_" as in
/// QappLaunchUrl.ComposeMainId; a list of ids joined by ";"; a calendar user and slot.
/// </summary>
public static class QappMainId
{
    public static string Record(int recordId) => recordId.ToString(CultureInfo.InvariantCulture);

    public static string Record(int recordId, int? qualifier)
        => qualifier is int q ? Record(recordId) + "_" + q.ToString(CultureInfo.InvariantCulture) : Record(recordId);

    public static string List(IEnumerable<string> ids) => string.Join(";", ids);

    public static string Calendar(int userId, DateTime slot)
        => userId.ToString(CultureInfo.InvariantCulture) + "_" + slot.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
}
