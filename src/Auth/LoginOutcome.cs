/*
 * Login result whose Body is the user, else the password-change challenge.
 */
namespace Syrilio.Auth;

public sealed record LoginOutcome(Me? User, PasswordChangeChallenge? PasswordChange)
{
    public object? Body => (object?)User ?? PasswordChange;
}
