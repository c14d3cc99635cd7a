/*
 * Password policy: the complexity flag and minimum handed to password validation.
 */
namespace Syrilio.Auth;

public sealed record PasswordPolicy(bool Complex, int Minimum);
