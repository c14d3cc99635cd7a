using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.Common;

/// <summary>
/// Transport of the data version over HTTP: a client signals the version of its caches with the
/// `X-Data-Version` request header, while a response carries the version of the data it was built
/// from in the same header. Every `X-Data-Version` is an opaque version token, never a timestamp.
/// </summary>
public static class DataVersionHttp
{
    /// <summary>Version token that the client declares to hold in its cache (header X-Data-Version), or
    /// null when absent/empty.</summary>
    public static string? SentVersion(this ControllerBase c)
    {
        // Absent and whitespace-only headers both trim to empty and are reported as null.
        string v = c.Request.Headers["X-Data-Version"].ToString().Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>Marks the response with the version of the data it was built from (nothing when the
    /// version is null).</summary>
    public static void PublishVersion(this ControllerBase c, string? version)
    {
        // This overwrites any value already set, including pairs added by the named overload.
        if (version != null) c.Response.Headers["X-Data-Version"] = version;
    }

    /// <summary>Like PublishVersion(string), but named after its family: appends a `name=version` pair
    /// to the header, comma-joined with any pairs already published.</summary>
    public static void PublishVersion(this ControllerBase c, string name, string version)
    {
        // When the header is unset this reads as an empty string, so the first pair is written
        // without a leading separator.
        string existing = c.Response.Headers["X-Data-Version"].ToString();
        // Repeated calls accumulate, for example "a=1, b=2". The same name twice is not
        // deduplicated.
        c.Response.Headers["X-Data-Version"] = existing.Length == 0 ? $"{name}={version}"
            : $"{existing}, {name}={version}";
    }
}
