/*
 * Produces an application base URL that always ends in one slash, preferring a non-blank
 * configured value (trimmed) over the request scheme and host.
 */
namespace Syrilio.Evento;

/// <summary>AppBaseUrl.</summary>
public static class AppBaseUrl
{
    public static string Resolve(string? generalOption, string scheme, string host)
    {
        if (!string.IsNullOrWhiteSpace(generalOption)) return WithTrailingSlash(generalOption);
        return $"{scheme}://{host}/";
    }

    private static string WithTrailingSlash(string url)
    {
        string trimmed = url.Trim();
        return trimmed.EndsWith('/') ? trimmed : trimmed + "/";
    }
}
