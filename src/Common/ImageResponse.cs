using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.Common;

/// <summary>
/// Image-byte responses shared by the blob endpoints: ETag + 304, content-sniffed Content-Type,
/// and a Cache-Control that keeps a browser from serving a stale image after the photo is replaced.
/// </summary>
public static class ImageResponse
{
    /// <summary>Strong ETag from the SHA-256 of the bytes.</summary>
    public static string ETagFor(System.ReadOnlySpan<byte> data) =>
        "\"" + Convert.ToHexString(SHA256.HashData(data))[..32] + "\"";

    /// <summary>True when the request's If-None-Match carries this ETag (weak tags allowed, list or `*` honoured).</summary>
    public static bool IsFresh(Microsoft.AspNetCore.Http.HttpRequest request, string etag)
    {
        // A header may hold several comma-separated tags, and several headers may be present.
        // Every tag is checked.
        foreach (string? header in request.Headers.IfNoneMatch)
            if (header is not null)
                foreach (string raw in header.Split(','))
                {
                    string tag = raw.Trim();
                    if (tag == "*") return true;
                    // Only the W/ prefix is stripped before an exact, quote-sensitive comparison,
                    // so a weak request tag matches the strong tag issued here.
                    if (tag.StartsWith("W/", StringComparison.Ordinal)) tag = tag[2..];
                    if (tag == etag) return true;
                }
        return false;
    }

    /// <summary>File (or 304 when the cached copy is still current) with the cache/ETag headers every blob response carries.</summary>
    public static IActionResult Send(ControllerBase controller, byte[] data, string? contentType = null)
    {
        // Only the first 32 hex characters (128 bits) of the hash are kept, quoted.
        string etag = ETagFor(data);
        var response = controller.Response;
        // The headers are set before the 304 check so that both the 304 and the 200 carry them.
        // no-cache forces revalidation on every use.
        response.Headers.CacheControl = "private, no-cache";
        response.Headers.ETag = etag;
        if (IsFresh(controller.Request, etag)) return controller.StatusCode(StatusCodes.Status304NotModified);
        // An explicit contentType wins, and only a null one falls back to sniffing the bytes.
        return controller.File(data, contentType ?? ImageUtil.Sniff(data));
    }

    /// <summary>No image stored: still 404, but no-cache keeps a browser from reusing the miss and
    /// hiding a subsequently uploaded photo.</summary>
    public static IActionResult NotFound(ControllerBase controller)
    {
        controller.Response.Headers.CacheControl = "private, no-cache";
        return controller.NotFound();
    }
}
