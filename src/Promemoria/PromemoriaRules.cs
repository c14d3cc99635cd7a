/*
 * Permission and date-time rules for reminders, with no database access. CanModify gates editing,
 * CanClose admits a wider set of users, and CanReopen adds a module-specific rule on top of the
 * edit check. The Require variants throw Forbidden when a check fails. Validate checks the
 * required form fields, parses the start date and passes it to ComputeTimes, which turns day
 * fractions into start and stop times.
 */
using Syrilio.Common;

namespace Syrilio.Promemoria;

// Pure permission and time rules for promemoria -- no DB access.
public static class PromemoriaRules
{
    // gestisci: only the original author, or an elevated role, may edit --
    // `currentUserId` 0 (no known user resolved) never matches a stored author id.
    public static bool CanModify(int authorUserId, int currentUserId, bool elevated) =>
        elevated || (authorUserId != 0 && authorUserId == currentUserId);

    public static void RequireCanModify(int authorUserId, int currentUserId, bool elevated)
    {
        if (!CanModify(authorUserId, currentUserId, elevated))
            throw ApiException.Forbidden("Puoi modificare solo i promemoria inseriti da te");
    }

    // chiudi: elevated always may; otherwise the author, the last modifier
    // or the executor may close -- never a bare no-user fallback.
    public static bool CanClose(int authorUserId, int lastModifierUserId, int? executorUserId, int currentUserId, bool elevated) =>
        elevated || (currentUserId != 0 &&
            (authorUserId == currentUserId || lastModifierUserId == currentUserId || executorUserId == currentUserId));

    /// <summary>
    /// With callerGrant true the check is skipped entirely, even when currentUserId is 0.
    /// </summary>
    public static void RequireCanClose(
        int authorUserId, int lastModifierUserId, int? executorUserId, int currentUserId, bool elevated,
        bool callerGrant = false)
    {
        // `callerGrant` is a grant held by the caller that skips the
        // ownership check for closing.
        if (!callerGrant && !CanClose(authorUserId, lastModifierUserId, executorUserId, currentUserId, elevated))
            throw ApiException.Forbidden("Non sei autorizzato a chiudere questo promemoria");
    }

    // Reopening applies only to closed records: in the Eventi module only an
    // administrator may reopen, elsewhere whoever may modify the record.
    public static bool CanReopen(int kordApp, bool chiuso, int authorUserId, int currentUserId, bool elevated, bool administrator) =>
        CanReopen(kordApp, chiuso, CanModify(authorUserId, currentUserId, elevated), administrator);

    // The same rule once `CanModify` is already known.
    public static bool CanReopen(int kordApp, bool chiuso, bool canModify, bool administrator) =>
        chiuso && (kordApp == PromemoriaModules.Eventi.KordApp ? administrator : canModify);

    public static PromemoriaTimes Validate(PromemoriaForm f)
    {
        // Checks run in order and the first failure throws, so only one field error is reported
        // per call.
        if (f.IdTipo <= 0) throw ApiException.Validation("idTipo", "Il tipo è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.Descrizione)) throw ApiException.Validation("descrizione", "La descrizione è obbligatoria");
        if (string.IsNullOrWhiteSpace(f.DataInizio)) throw ApiException.Validation("dataInizio", "La data è obbligatoria");
        // Parsing uses the invariant culture, so the result does not depend on the server locale;
        // any time part is dropped by .Date before ComputeTimes.
        if (!DateTime.TryParse(f.DataInizio, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            throw ApiException.Validation("dataInizio", "Data non valida");
        return ComputeTimes(date.Date, f.OraInizio, f.OraFine);
    }

    public static PromemoriaTimes ComputeTimes(DateTime date, double? oraInizio, double? oraFine)
    {
        var d = date.Date;
        // only fractions of a day strictly between 0 and 1 count -- NaN and ±Infinity fall back to 0
        double hStart = oraInizio is > 0 and < 1 ? oraInizio.Value : 0;
        double hEnd = oraFine is > 0 and < 1 ? oraFine.Value : 0;
        // Fractions are of a 24-hour day: 0.5 gives 43200 seconds, so 12:00:00, and 0.75 gives
        // 18:00:00. A missing start stays at midnight.
        var start = d.AddSeconds(Math.Round(hStart * 86400));
        // A missing or out-of-range end falls back to 23:59:59 on the same day. The returned
        // fractions are the filtered values, so 0 when an input was ignored.
        var stop = hEnd != 0
            ? d.AddSeconds(Math.Round(hEnd * 86400))
            : d.AddHours(23).AddMinutes(59).AddSeconds(59);
        return new PromemoriaTimes(start, hStart, stop, hEnd);
    }
}
