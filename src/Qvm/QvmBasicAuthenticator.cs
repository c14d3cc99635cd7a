namespace Syrilio.Qvm;

using System.Text;
using Syrilio.OpenModule;

/// <summary>
/// Reads the Basic credentials the QVM bridge sends ("token:" followed by an NGT_TOKENS value, as
/// QvmUserController builds them) and returns the user the token belongs to, or null. The token is
/// checked and consumed by the database clock with the Open Module time window.
/// </summary>
public sealed class QvmBasicAuthenticator(INgtTokenAuthenticator tokens) {
    public int? Authenticate(string? authorization) {
        if (authorization is null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string credentials;
        try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { return null; }
        const string user = "token:";
        if (!credentials.StartsWith(user, StringComparison.Ordinal) || credentials.Length == user.Length) return null;
        return tokens.AuthenticateUsingDatabaseClock(credentials[user.Length..], OpenModuleService.Ttl, OpenModuleService.Skew);
    }
}
