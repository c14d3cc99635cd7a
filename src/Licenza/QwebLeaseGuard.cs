/*
 * The licence lease: a signed text kept in TAB_PARAMETRI_1.QWEB_LEASE, of the form
 * base64(payload) "." base64(signature). The payload is JSON {"system","issuedAt","expiresAt"};
 * the signature is ECDSA P-256 / SHA-256 over the payload bytes, checked with
 * QwebLeaseKeys.NesPublicKey. The system is the database the API serves. A lease that is missing,
 * unreadable, unsigned, for another system, issued in the future or expired refuses every API
 * request; the database being unreachable counts as a missing lease.
 */
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Config;
using MsLogging = Microsoft.Extensions.Logging;

namespace Syrilio.Licenza;

/// <summary>
/// Holds the last evaluated status and the time it may be reread, shared by every caller of Current
/// under one lock.
/// </summary>
public sealed class QwebLeaseGuard
{
    /// <summary>
    /// The error code carried by the middleware's ApiException when it refuses a request.
    /// </summary>
    public const string Code = "LICENCE_LEASE";
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Returns the raw lease text; the public constructor reads it through a new connection on each
    /// call.
    /// </summary>
    private readonly Func<string?> _load;
    private readonly string _system;
    private readonly TimeProvider _clock;
    private readonly MsLogging.ILogger _log;
    private readonly object _gate = new();
    /// <summary>
    /// Starting as Missing with a recheck time of MinValue makes the first Current call always load
    /// the lease.
    /// </summary>
    private QwebLeaseStatus _cached = QwebLeaseStatus.Missing;
    private DateTimeOffset _recheckAt = DateTimeOffset.MinValue;

    /// <summary>
    /// The system a lease must name is the database name of the resolved connection string.
    /// </summary>
    public QwebLeaseGuard(IDbConnectionFactory db, IConfiguration cfg, MsLogging.ILogger<QwebLeaseGuard> log)
        : this(() => { using IDbConnection c = db.Create(); return c.ExecuteScalar<string?>("SELECT TOP 1 QWEB_LEASE FROM TAB_PARAMETRI_1"); },
            ConnectionStringResolver.DatabaseName(ConnectionStringResolver.Resolve(cfg)), TimeProvider.System, log)
    {
    }

    /// <summary>
    /// Takes the loader, system name and clock directly, so the check can run without a database or
    /// the real time.
    /// </summary>
    internal QwebLeaseGuard(Func<string?> load, string system, TimeProvider clock, MsLogging.ILogger log)
    {
        _load = load;
        _system = system;
        _clock = clock;
        _log = log;
    }

    /// <summary>The state of the lease, reread at most once a minute.</summary>
    public QwebLeaseStatus Current()
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // Within a minute of the last evaluation the cached status is returned, whatever it
            // is, without reading the database.
            if (now < _recheckAt) return _cached;
            string? lease;
            // Only database-type failures turn into a missing lease; any other exception leaves
            // Current without updating the cache.
            try { lease = _load(); }
            catch (Exception error) when (error is System.Data.Common.DbException or InvalidOperationException or TimeoutException)
            {
                _log.LogWarning(error, "Licence lease: database unavailable");
                lease = null;
            }
            var status = Evaluate(lease, _system, QwebLeaseKeys.NesPublicKey, now);
            // Logged only when the status changes: Information on becoming Valid, Error for any
            // other status.
            if (status != _cached) _log.Log(status == QwebLeaseStatus.Valid ? MsLogging.LogLevel.Information : MsLogging.LogLevel.Error,
                "Licence lease: {Status}", status);
            _cached = status;
            // A failed read is cached too: evaluated at 10:00:30, the next reread happens at
            // 10:01:30.
            _recheckAt = now + Recheck;
            return status;
        }
    }

    /// <summary>The check itself, without the database.</summary>
    public static QwebLeaseStatus Evaluate(string? lease, string system, string publicKey, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(lease)) return QwebLeaseStatus.Missing;
        // Base64 has no dots, so a well-formed lease splits into exactly two parts; "a.b.c" gives
        // three and is Malformed.
        var parts = lease.Trim().Split('.');
        byte[] payload, signature;
        LeasePayload? body;
        try
        {
            if (parts.Length != 2) return QwebLeaseStatus.Malformed;
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
            // Web defaults match property names without regard to case, so the JSON's issuedAt
            // binds IssuedAt.
            body = JsonSerializer.Deserialize<LeasePayload>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception e) when (e is FormatException or JsonException) { return QwebLeaseStatus.Malformed; }
        if (body?.System is null || body.IssuedAt is null || body.ExpiresAt is null) return QwebLeaseStatus.Malformed;
        // The signature is checked before the system and the dates, so those fields only decide
        // the result for a signed payload.
        if (!Verify(payload, signature, publicKey)) return QwebLeaseStatus.BadSignature;
        if (!string.Equals(body.System, system, StringComparison.OrdinalIgnoreCase)) return QwebLeaseStatus.WrongSystem;
        // A lease is valid at the exact IssuedAt instant but not at ExpiresAt: when now equals
        // ExpiresAt it is Expired.
        if (now < body.IssuedAt) return QwebLeaseStatus.ClockBeforeIssue;
        if (now >= body.ExpiresAt) return QwebLeaseStatus.Expired;
        return QwebLeaseStatus.Valid;
    }

    private static bool Verify(byte[] payload, byte[] signature, string publicKey)
    {
        try
        {
            using var key = ECDsa.Create();
            // The key is base64 of a SubjectPublicKeyInfo structure; a key that fails to import
            // gives false, as a bad signature does.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // VerifyData hashes the payload with SHA-256 and expects the signature in the
            // fixed-length r||s form, 64 bytes for P-256.
            return key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return false; }
    }

    private sealed record LeasePayload(string? System, DateTimeOffset? IssuedAt, DateTimeOffset? ExpiresAt);
}

/// <summary>Refuses every /api request while the lease is not valid.</summary>
public static class QwebLeaseMiddleware
{
    /// <summary>
    /// Resolves the guard from the request's services on each call.
    /// </summary>
    public static Task Invoke(HttpContext context, RequestDelegate next)
        => Invoke(context, next, () => context.RequestServices.GetRequiredService<QwebLeaseGuard>().Current());

    public static Task Invoke(HttpContext context, RequestDelegate next, Func<QwebLeaseStatus> status)
    {
        // Only paths whose first segment is /api, in any case, are checked, and the status is read
        // only for them: "/API/x" is checked, "/apix" is not.
        if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
            && status() is var s && s != QwebLeaseStatus.Valid)
        {
            // The refusal is thrown rather than written to the response, and its message names the
            // status.
            throw new ApiException(HttpStatusCode.Forbidden, QwebLeaseGuard.Code, "Licenza del servizio web non valida (" + s + ")");
        }
        return next(context);
    }
}
