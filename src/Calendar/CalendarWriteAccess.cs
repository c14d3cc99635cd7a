using Syrilio.Auth;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Il gate di scrittura del calendario in forma testabile: richiede UPDATE sul <c>KordApp</c>
/// dell'elemento e, se il proprietario è un altro utente, la matrice dei privilegi (calcolata una
/// sola volta per utente) deve consentirne la chiusura.
/// </summary>
public class CalendarWriteAccess
{
    private readonly CalendarPrivilegesRepository _privileges;
    private readonly IDbConnectionFactory _db;
    private readonly CurrentUser _current;

    public CalendarWriteAccess(CalendarPrivilegesRepository privileges, IDbConnectionFactory db, CurrentUser current)
    {
        _privileges = privileges;
        _db = db;
        _current = current;
    }

    /// <summary>
    /// Returns a closure that caches per call of For. The module gate is cached per KordApp, and
    /// the privilege matrix is loaded lazily at most once, then reused for every other owner.
    /// </summary>
    public virtual Func<int?, int, bool> For(int me)
    {
        var gates = new Dictionary<int, bool>();
        CalendarPrivileges? matrix = null;
        return (owner, kord) =>
        {
            if (!gates.TryGetValue(kord, out var gate))
            {
                // A KordApp of zero or less never passes, and PrivsForKordApp is not queried for
                // it.
                gates[kord] = gate = kord > 0 && _current.PrivsForKordApp(kord).Update;
            }
            if (!gate)
            {
                return false; // «Permessi insufficienti»
            }
            // A missing owner, or the user's own item, needs only the module gate and no matrix
            // lookup.
            if (owner is null || owner == me)
            {
                return true; // proprietario NULL / il proprio
            }
            // A connection is opened on every call that reaches here, but the matrix is queried
            // only on the first such call.
            using var db = _db.Create();
            // The privilege to close another owner's item is what grants permission to write to
            // it.
            return (matrix ??= _privileges.For(db, me)).CanClose(owner.Value);
        };
    }
}
