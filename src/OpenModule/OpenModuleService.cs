using Syrilio.Privilegi;
using Syrilio.User;

namespace Syrilio.OpenModule;

/// <summary>
/// Decides what an "open module" request means. Pure logic over injected lookups — no session, no
/// HTTP — so it's unit-testable without a server. The endpoint feeds it the carried auth value, the
/// KORD app + module id, and whatever user the session already knows.
/// </summary>
/// <remarks>
/// Modes, in order: an auth token, when present, wins — it's KORD's explicit user switch, and we hand
/// the user back so the SPA redirect replaces the session cookie. Without a token the current session
/// is authoritative. Anything we can't serve becomes a pass-through to the classic path, never an
/// error: the classic path is the compatibility floor.
/// </remarks>
public sealed class OpenModuleService(
    INgtTokenAuthenticator tokens,
    UtenteRepository utenti,
    PrivilegiRepository privilegi)
{
    // Same window as the classic KORD login.
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Skew = TimeSpan.FromMinutes(2);

    private const string LoginRoute = "/login";
    private const string HomeRoute = "/home";

    /// <param name="cmd">The carried command. Only <c>"OPEN_MODULE"</c> is interpreted.</param>
    /// <param name="kordApp">The KORD application id, raw from the query string.</param>
    /// <param name="mainId">The module record id, raw.</param>
    /// <param name="auth">The carried auth token, or null/blank when absent.</param>
    /// <param name="existingUser">The user the session already holds, if any.</param>
    public OpenModuleOutcome Resolve(string cmd, string? kordApp, string? mainId, string? auth, Utente? existingUser)
    {
        // Ordinal and case-sensitive: "open_module" or any other command passes through to the
        // classic path.
        if (!string.Equals(cmd, "OPEN_MODULE", StringComparison.Ordinal))
            return OpenModuleOutcome.Pass;

        Utente? user = existingUser;
        Utente? switched = null;

        // A token, when present, is checked before the session user, so a failed token ends at
        // login even if the session already holds a valid user.
        if (!string.IsNullOrWhiteSpace(auth))
        {
            // Validity is judged against the database clock, so this server's clock drift doesn't
            // widen or narrow the window; a successful call also consumes the token, so a replay
            // returns null.
            int? id = tokens.AuthenticateUsingDatabaseClock(auth, Ttl, Skew);
            if (id is null)
                return OpenModuleOutcome.To(LoginRoute); // stale or replayed token

            var resolved = utenti.FindById(id.Value);
            // A valid token for a user who may no longer log in is treated like a bad token.
            if (resolved is null || !resolved.IsLoginAllowed())
                return OpenModuleOutcome.To(LoginRoute);

            user = resolved;
            switched = resolved; // hand it back so the session carries it across the redirect
        }

        // Reached when there is neither a token nor a session user.
        if (user is null) return OpenModuleOutcome.To(LoginRoute);

        // A malformed or unmapped address still opens the right place.
        if (!int.TryParse(kordApp, out var app)) return OpenModuleOutcome.To(HomeRoute, switched);
        var target = OpenModuleMap.For(app);
        if (target is null || !int.TryParse(mainId, out var recordId) || recordId <= 0)
            return OpenModuleOutcome.To(HomeRoute, switched);

        // Some modules are gated by the KORD app id itself, others by the mapped app's privileges.
        var p = target.GateByKordApp
            ? privilegi.ForUserKordApp(user.Id, app)
            : privilegi.ForUserApp(user.Id, target.PrivApp);
        if (!p.Execute)
            return OpenModuleOutcome.To(HomeRoute, switched);

        // For example, a target with prefix "pratiche" and id 42 gives "/pratiche/42".
        return OpenModuleOutcome.To($"/{target.RoutePrefix}/{recordId}", switched);
    }
}
