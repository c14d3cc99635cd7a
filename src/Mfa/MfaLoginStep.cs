/*
 * The step that follows login: complete, enroll in MFA, or verify.
 */
namespace Syrilio.Mfa;

public enum MfaLoginStep
{
    Complete,
    Enroll,
    Verify,
}
