using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Company;

/// <summary>
/// Company info read from TAB_PARAMETRI_1. This controller only reads.
/// </summary>
[ApiController]
[Route("api/company")]
public sealed class CompanyController : ControllerBase
{
    private readonly CompanyRepository _repo;
    private readonly CurrentUser _current;
    private readonly IConfiguration _cfg;

    public CompanyController(CompanyRepository repo, CurrentUser current, IConfiguration cfg)
    {
        _repo = repo;
        _current = current;
        _cfg = cfg;
    }

    [HttpGet]
    public CompanyInfo Get()
    {
        _current.RequireUser();
        var p = _repo.GetInfo();
        // Resolve is called again here rather than reusing the factory, so a missing setting
        // throws the same configuration error.
        var db = ConnectionStringResolver.DatabaseName(ConnectionStringResolver.Resolve(_cfg));
        return new CompanyInfo(p.Name, db, p.HasLogo, p.HasPrintLogo, p.DeletionConfirmation);
    }

    /// <summary>Display logo. 404 if unset.</summary>
    [HttpGet("logo")]
    public IActionResult Logo()
    {
        _current.RequireUser();
        var bytes = _repo.GetLogo();
        // The repository already maps empty blobs to null; the length check keeps the 404 path
        // right even if that changes.
        return bytes is { Length: > 0 } ? ImageResponse.Send(this, bytes) : ImageResponse.NotFound(this);
    }

    /// <summary>Print logo. 404 if unset.</summary>
    [HttpGet("print-logo")]
    public IActionResult PrintLogo()
    {
        _current.RequireUser();
        var bytes = _repo.GetPrintLogo();
        return bytes is { Length: > 0 } ? ImageResponse.Send(this, bytes) : ImageResponse.NotFound(this);
    }
}

/// <summary>Company info. DatabaseName = InitialCatalog of the live connection string.</summary>
public record CompanyInfo(string? Name, string DatabaseName, bool HasLogo, bool HasPrintLogo, bool DeletionConfirmation);

/// <summary>Raw company parameters. Has.. = the image blob is non-empty.</summary>
public record CompanyParams(string? Name, bool HasLogo, bool HasPrintLogo, bool DeletionConfirmation);

/// <summary>Company repository over TAB_PARAMETRI_1.</summary>
public sealed class CompanyRepository
{
    /// <summary>
    /// TOP 1 with no ORDER BY: the table is read as a single-row settings table. DATALENGTH of NULL
    /// is NULL, so a NULL logo yields false.
    /// </summary>
    private const string InfoSql = @"
        SELECT TOP 1 DESCR_DITTA_1 AS Name,
               CAST(CASE WHEN DATALENGTH(DISPLAY_LOGO) > 0 THEN 1 ELSE 0 END AS BIT) AS HasLogo,
               CAST(CASE WHEN DATALENGTH(PRINT_LOGO) > 0 THEN 1 ELSE 0 END AS BIT) AS HasPrintLogo,
               CAST(CASE WHEN UPPER(RTRIM(ISNULL(DELETION_CONFIRMATION,''))) = 'Y' THEN 1 ELSE 0 END AS BIT) AS DeletionConfirmation
        FROM TAB_PARAMETRI_1";

    private const string LogoSql = @"SELECT TOP 1 DISPLAY_LOGO FROM TAB_PARAMETRI_1";
    private const string PrintLogoSql = @"SELECT TOP 1 PRINT_LOGO FROM TAB_PARAMETRI_1";
    private const string WebBaseUrlSql = @"SELECT TOP 1 SYRILIO_WEB_BASE_URL FROM TAB_PARAMETRI_1";

    private readonly IDbConnectionFactory _db;

    public CompanyRepository(IDbConnectionFactory db) => _db = db;

    public CompanyParams GetInfo()
    {
        using var conn = _db.Create();
        // An empty table gives all-false info with a null name instead of throwing.
        return conn.QueryFirstOrDefault<CompanyParams>(InfoSql)
               ?? new CompanyParams(null, false, false, false);
    }

    /// <summary>Display logo (null if unset), TAB_PARAMETRI_1.DISPLAY_LOGO.</summary>
    public byte[]? GetLogo()
    {
        using var conn = _db.Create();
        var bytes = conn.QueryFirstOrDefault<byte[]>(LogoSql);
        // An empty blob is treated like no logo, so callers only need to check for null.
        return bytes is { Length: > 0 } ? bytes : null;
    }

    /// <summary>Print logo (null if unset), TAB_PARAMETRI_1.PRINT_LOGO.</summary>
    public byte[]? GetPrintLogo()
    {
        using var conn = _db.Create();
        var bytes = conn.QueryFirstOrDefault<byte[]>(PrintLogoSql);
        return bytes is { Length: > 0 } ? bytes : null;
    }

    /// <summary>Root URL of the web client for email links (e.g. https://host/syrilio). Null if not configured.</summary>
    public string? GetWebBaseUrl()
    {
        try
        {
            using var conn = _db.Create();
            var v = conn.QueryFirstOrDefault<string>(WebBaseUrlSql);
            // Whitespace-only is treated as unset; a set value is returned trimmed.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
        catch
        {
            // Any failure, not only a missing column, returns null, so connection errors are not
            // surfaced here.
            return null; // column may be absent on older DBs: callers fall back.
        }
    }
}
