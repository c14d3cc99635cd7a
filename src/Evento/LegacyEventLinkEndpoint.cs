using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Syrilio.Evento;

// Legacy event links: /Syrilio.htm is redirected to the application root.
public static class LegacyEventLinkEndpoint {
  public static IEndpointConventionBuilder MapLegacyEventLink(this IEndpointRouteBuilder endpoints) {
    return endpoints.MapGet("/Syrilio.htm", (HttpContext context) =>
      Results.Redirect(BuildRedirectLocation(context.Request), permanent: false, preserveMethod: false));
  }

  // External origin when the proxy prefix is known — the forwarding stack rebases
  // PathBase off the internal prefix, after which only the prefix can be recovered
  // from the trusted X-Forwarded-Prefix header. The target is the application root,
  // query string included verbatim.
  internal static string BuildRedirectLocation(HttpRequest request) {
    // Trailing slashes are trimmed from the prefix and the path base so the joined path has
    // exactly one slash before the query, e.g. "/ext/" and "/app" give "/ext/app/?x=1".
    var forwardedPrefix = request.Headers["X-Forwarded-Prefix"].ToString().TrimEnd('/');
    if (forwardedPrefix.Length > 0 && (forwardedPrefix[0] != '/' || forwardedPrefix.StartsWith("//") || forwardedPrefix.StartsWith("/\\"))) {
      forwardedPrefix = string.Empty;
    }
    var pathBase = request.PathBase.Value?.TrimEnd('/') ?? string.Empty;
    // Both parts are empty without a proxy or a path base, so the redirect goes to "/" plus the
    // query string.
    return $"{forwardedPrefix}{pathBase}/{request.QueryString}";
  }
}
