using Syrilio.Mfa;
using Syrilio.User;

namespace Syrilio.Auth;

/// <summary>
/// Policy del "cambio password obbligatorio":
/// reason/messaggio in risposta e lo snapshot temporaneo tenuto in sessione finché il
/// cambio non viene completato.
/// </summary>
public static class PasswordChange
{
    /// <summary>
    /// Reason values go out in the response, so renaming them changes what clients receive;
    /// "forced" also selects the reset message in MessageOf.
    /// </summary>
    public const string Forced = "forced";      // flag Utente.ForcePasswordChange
    public const string Expired = "expired";    // scadenza da policy
    /// <summary>
    /// Key under which the pending change snapshot is stored in session.
    /// </summary>
    public const string PendingKey = "pwchange.pending";
    public const string ExpiredCode = "PASSWORD_CHANGE_EXPIRED";

    // forceFlag vince sulla scadenza: "reimpostata" è il messaggio più esplicito.
    public static string? ReasonOf(bool forceFlag, bool expired) => forceFlag ? Forced : expired ? Expired : null;

    /// <summary>
    /// Any reason other than Forced, including an unknown string, gets the expiry message.
    /// </summary>
    public static string MessageOf(string reason) => reason == Forced ? "La tua password è stata reimpostata ed è necessario cambiarla." : "La tua password è scaduta ed è necessario cambiarla.";

    /// <summary>
    /// Expiry is utcNow plus the MFA pending lifetime, so callers must pass UTC time.
    /// </summary>
    public static PasswordChangePending NewPending(Utente user, string reason, DateTime utcNow) =>
        new(user, reason, utcNow + MfaPolicy.PendingLifetime);
}
