/*
 * Records for a pending password change with its UTC expiry, and the change challenge details.
 */
namespace Syrilio.Auth;

public sealed record PasswordChangePending(Syrilio.User.Utente User, string Reason, System.DateTime ExpiresAtUtc);

public sealed record PasswordChangeChallenge(string PasswordChange, string User, string? Message, bool Complex, int Minimum);
