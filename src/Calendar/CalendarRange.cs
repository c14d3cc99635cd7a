/*
 * Turns optional query dates into half-open DateTime windows, joins label parts, and builds
 * per-caller write-permission predicates. Each predicate returned by CalendarWriteAccess caches
 * its module gates and loads the privilege matrix at most once. Repeated checks within one request
 * therefore avoid repeated privilege lookups.
 */
using System.Net;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Finestra [from,to) del calendario: date opzionali, mese
/// intero di riferimento se entrambe omesse, 92 giorni di default se una sola,
/// 400/VALIDATION se from>=to o ampiezza >92.
/// </summary>
public static class CalendarRange
{
    public const int MaxDays = 92;

    /// <summary>Gantt unbounded: null/null → 1900-01-01 .. 2100-01-01.</summary>
    public static Window Unbounded(DateOnly? from, DateOnly? to)
    {
        // Missing ends fall back to the fixed bounds, and no span limit applies. Equal dates fail
        // because the window excludes To.
        var f = from?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(1900, 1, 1);
        var t = to?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(2100, 1, 1);
        if (t <= f)
            throw new ApiException(
                HttpStatusCode.BadRequest,
                "VALIDATION",
                "Intervallo date non valido");
        return new Window(f, t);
    }

    public static Window Resolve(DateOnly? from, DateOnly? to, DateOnly today)
    {
        // Dates become midnight DateTimes, so To is the exclusive start of the day after the last
        // included day.
        DateTime? f = from?.ToDateTime(TimeOnly.MinValue);
        DateTime? t = to?.ToDateTime(TimeOnly.MinValue);

        if (f is null && t is null)
        {
            // With no dates, any day of the current month gives first-of-month to
            // first-of-next-month. That is at most 31 days and skips the span check.
            var m = new DateTime(today.Year, today.Month, 1);
            return new Window(m, m.AddMonths(1));
        }

        // At least one end is set here, so t is non-null when f is missing. With only To given,
        // From is 92 days earlier; with only From, To is 92 days later, exactly at the limit.
        f ??= t!.Value.AddDays(-MaxDays);
        t ??= f.Value.AddDays(MaxDays);

        if (t <= f)
            throw new ApiException(
                HttpStatusCode.BadRequest,
                "VALIDATION",
                "Intervallo date non valido");
        // A 92-day span passes; 93 days gives 400.
        if ((t.Value - f.Value).TotalDays > MaxDays)
            throw new ApiException(
                HttpStatusCode.BadRequest,
                "VALIDATION",
                $"Intervallo troppo ampio: al massimo {MaxDays} giorni");

        return new Window(f.Value, t.Value);
    }

    public readonly record struct Window(DateTime From, DateTime To);
}

/// <summary>Unisce le parti non vuote (con trim) separate da " - ";
/// null se non resta nulla.</summary>
public static class CalendarText
{
    public static string? JoinDash(params string?[] parts)
    {
        // For example, (" A ", null, "", "B") gives "A - B". Whitespace-only parts are dropped
        // before trimming.
        string joined = string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
        return joined.Length == 0 ? null : joined;
    }
}

/// <summary>
/// Autorizzazioni di SCRITTURA calendario: il gate è il privilegio UPDATE del modulo,
/// poi la matrice privilegi decide sul proprietario.
/// Servizio scoped, matrice caricata in modo lazy.
/// </summary>
public class CalendarWriteAccess(
    CalendarPrivilegesRepository privileges,
    IDbConnectionFactory db,
    CurrentUser current)
{
    /// <summary>Gate = privilegio UPDATE nel modulo dell'item (kordApp); sul
    /// proprietario via <see cref="CalendarPrivileges.CanClose"/>.
    /// Cache per kordApp e della matrice.</summary>
    public virtual Func<int?, int, bool> For(int me)
    {
        // Gate results are cached per kord. A kord of zero or less is denied without reading
        // privileges.
        var gates = new Dictionary<int, bool>();
        CalendarPrivileges? matrix = null;
        return (owner, kord) =>
        {
            if (!gates.TryGetValue(kord, out var gate))
                gates[kord] = gate = kord > 0 && current.PrivsForKordApp(kord).Update;
            if (!gate) return false;
            // Unowned items and the caller's own items need only the gate, so no matrix is loaded.
            if (owner is null || owner == me) return true;
            using var conn = db.Create();
            // The matrix is loaded on the first check for another owner and reused by later calls
            // of the same function.
            matrix ??= privileges.For(conn, me);
            return matrix.CanClose(owner.Value);
        };
    }

    /// <summary>Gate UPDATE sul modulo 43, poi
    /// <see cref="ImpegnoPermissionRules.MayWriteMemo"/> (PERS2) sulla
    /// matrice privilegi.</summary>
    public Func<IReadOnlyCollection<int>, bool> ForMemo(int me)
    {
        (bool Update, bool Pers2)? privs = null;
        CalendarPrivileges? matrix = null;
        return recipients =>
        {
            // Module-43 UPDATE and Pers2 are read once per returned function.
            privs ??= (current.PrivsForKordApp(43).Update,
                current.MenuPers().Pers2);
            // Without UPDATE, the check returns false before any database access.
            if (!privs.Value.Update) return false;
            if (matrix is null)
            {
                using var conn = db.Create();
                matrix = privileges.For(conn, me);
            }
            return ImpegnoPermissionRules.MayWriteMemo(matrix, privs.Value.Pers2, recipients);
        };
    }
}
