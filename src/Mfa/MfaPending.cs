/*
 * Two immutable records hold a login that is waiting on its second factor and the data needed to
 * start enrollment.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Syrilio.User;

namespace Syrilio.Mfa;

/// <summary>
/// SecretEnc defaults to null and EnrollAttempts to zero, so a pending login can be built from just
/// the user, step and expiry.
/// </summary>
public sealed record MfaPending(Utente User, MfaLoginStep Step, DateTime ExpiresAtUtc, byte[]? SecretEnc = null,
    int EnrollAttempts = 0);
public sealed record MfaEnrollmentStart(string Secret, string OtpAuthUri, string Account);
