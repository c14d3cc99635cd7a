using System.Data;
using System.Net;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using MsLogging = Microsoft.Extensions.Logging;

namespace Syrilio.Licenza;

/// <summary>Rilegge il numero di licenze al più ogni minuto, per bloccare chi è già loggato quando le licenze
/// sono superate.</summary>
public sealed class LicenceSeatsGuard
{
    private static readonly TimeSpan Recheck = TimeSpan.FromMinutes(1);
    private readonly Func<LicenceSeats> _load;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly MsLogging.ILogger _log;
    private LicenceSeats? _cached;
    private DateTimeOffset _recheckAt;

    public LicenceSeatsGuard(IDbConnectionFactory db, MsLogging.ILogger<LicenceSeatsGuard> log)
        : this(
            () => { using IDbConnection connection = db.Create(); return LicenceSeatsRepository.Load(connection, null); },
            TimeProvider.System, log)
    {
    }

    internal LicenceSeatsGuard(Func<LicenceSeats> load, TimeProvider clock, MsLogging.ILogger log)
    {
        _load = load;
        _clock = clock;
        _log = log;
    }

    /// <summary>Lo stato recente: non ogni richiesta interroga il database.</summary>
    public LicenceSeats Current()
    {
        // Fresh takes the same lock again, which a Monitor allows on the same thread. Concurrent
        // requests wait for one reload instead of each querying.
        lock (_gate)
        {
            if (_cached is not null && _clock.GetUtcNow() < _recheckAt)
            {
                return _cached;
            }

            // The cache is empty or expired, so it is reloaded.
            return Fresh();
        }
    }

    /// <summary>Lo stato riletto ora.</summary>
    public LicenceSeats Fresh()
    {
        lock (_gate)
        {
            LicenceSeats seats;

            try
            {
                seats = _load();
            }
            catch (Exception error) when (error is System.Data.Common.DbException or InvalidOperationException or TimeoutException)
            {
                // Database non raggiungibile: non blocchiamo nessuno con un dato vecchio (o inesistente), riproviamo tra poco.
                _log.LogWarning(error, "Licence seats: database unavailable, not rechecked");
                // The cache and the deadline stay unchanged. If the cache had expired or was
                // empty, the next Current call tries the database again.
                return _cached ?? LicenceSeats.Unknown;
            }

            // This logs only on a change of state. The first load logs only if it is already
            // exceeded, so a normal start stays quiet. Exceeded logs as Error, back within the
            // licence as Information.
            if (_cached?.Exceeded != seats.Exceeded && (_cached is not null || seats.Exceeded))
            {
                _log.Log(seats.Exceeded ? MsLogging.LogLevel.Error : MsLogging.LogLevel.Information,
                    "Licence seats {State}: {LoginUsers} login users / {NumberLicense} licences (concurrent {Concurrent}), {LightUsers} light users / {NumberLightLicense}",
                    seats.Exceeded ? "EXCEEDED" : "within the licence", seats.LoginUsers, seats.NumberLicense,
                    seats.Concurrent, seats.LightUsers, seats.NumberLightLicense);
            }

            _cached = seats;
            // The deadline counts from when the load finished, so a slow query does not shorten
            // the next interval.
            _recheckAt = _clock.GetUtcNow() + Recheck;
            return seats;
        }
    }
}

/// <summary>Blocca le richieste di chi è già loggato quando le licenze sono superate.</summary>
public static class LicenceSeatsMiddleware
{
    /// <summary>Le strade sempre aperte: chi siamo, l'uscita, la presenza, il login e la pagina che serve
    /// a togliere i login.</summary>
    private static readonly string[] OpenPaths = ["/api/me", "/api/logout", "/api/presence", "/api/login", LicenceSeatsController.Route];

    /// <summary>Le strade bloccate: tutto /api tranne le strade sempre aperte.</summary>
    public static bool IsGated(PathString path)
    {
        // Only /api paths are gated. Pages and static files always pass.
        if (!path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (string open in OpenPaths)
        {
            // Matching is by whole segment: "/api/login" also opens "/api/login/x" but not
            // "/api/loginx".
            if (path.StartsWithSegments(open, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static Task Invoke(Microsoft.AspNetCore.Http.HttpContext context, Microsoft.AspNetCore.Http.RequestDelegate next)
    {
        // The guard is resolved per request but stays one shared cache.
        return Invoke(context, next, () => context.RequestServices.GetRequiredService<LicenceSeatsGuard>().Current());
    }

    /// <summary>La parte testabile: il chiamante risolve lo stato (la cache rilegge da solo ogni tanto) e il blocco.</summary>
    public static Task Invoke(Microsoft.AspNetCore.Http.HttpContext context, Microsoft.AspNetCore.Http.RequestDelegate next,
        Func<LicenceSeats> seats)
    {
        // The path is checked first, so open paths and requests without a session user never read
        // the state.
        if (IsGated(context.Request.Path) && CurrentUser.SessionUser(context) is { } user)
        {
            LicenceSeats current = seats();

            if (current.Blocks(user))
            {
                // Administrators are stopped here too, with the message asking them to remove
                // logins. Only the open paths stay reachable to them.
                throw new ApiException(HttpStatusCode.Forbidden, LicenceSeats.Code, current.MessageFor(user));
            }
        }

        return next(context);
    }
}
