namespace Syrilio.OpenModule;

/// <summary>What "open a module" resolves to: the user it should be authenticated as (when an auth
/// token rode along) and where the SPA should land, or a pass-through to the classic path.</summary>
public abstract record OpenModuleOutcome
{
    /// <summary>KORD asks something this module doesn't cover; hand it to the classic path.</summary>
    public sealed record PassThrough : OpenModuleOutcome;
    /// <summary>
    /// Shared instance: pass-through carries no data, so every caller can return the same object.
    /// </summary>
    public static readonly PassThrough Pass = new();

    /// <summary>Land on an SPA path. <paramref name="SetUser"/>, when present, is the user to put in
    /// the session (consent path); when absent the navigation just carries the user already there.</summary>
    public sealed record Redirect(string SpaPath, Syrilio.User.Utente? SetUser) : OpenModuleOutcome;

    /// <summary>
    /// With no user given, the redirect leaves the session's current user in place.
    /// </summary>
    public static Redirect To(string spaPath, Syrilio.User.Utente? setUser = null) => new(spaPath, setUser);
}
