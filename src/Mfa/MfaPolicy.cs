namespace Syrilio.Mfa;

/// <summary>Pure decisions for MFA, kept free of storage and HTTP so they're testable without a DB.</summary>
public static class MfaPolicy
{
    public const int MaxAttempts = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    public const int DefaultTrustedDeviceDays = 30;
    public const int MaxTrustedDeviceDays = 90;
    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Values the confirm screen may offer; the server honours any value up to the cap even if
    /// the client sends one not listed here, but the UI stays bounded.</summary>
    public static readonly IReadOnlyList<int> TrustedDeviceDayChoices = [0, 7, 30, 60, 90];

    /// <summary>
    /// Null means the default of 30 days; zero or negative turns remembering off; anything above 90
    /// is capped at 90.
    /// </summary>
    public static int TrustedDeviceDays(int? stored)
        => stored is null ? DefaultTrustedDeviceDays
         : stored <= 0 ? 0
         : Math.Min(stored.Value, MaxTrustedDeviceDays);

    /// <summary>What to do after a first login proves the password. MFA switched off changes nothing; a
    /// user who has never scanned anything has to enrol; someone whose device already carries a valid
    /// token gets straight in.</summary>
    public static MfaLoginStep Decide(bool mfaEnabled, bool enrolled, bool trustedDevice)
    {
        // Order matters: with MFA off, enrollment and device state are ignored; an unenrolled user
        // must enrol even from a trusted device.
        if (!mfaEnabled) return MfaLoginStep.Complete;
        if (!enrolled) return MfaLoginStep.Enroll;
        if (!trustedDevice) return MfaLoginStep.Verify;
        return MfaLoginStep.Complete;
    }

    /// <summary>
    /// The lock ends exactly at lockedUntil; at that instant the user is unlocked.
    /// </summary>
    public static bool IsLocked(DateTime? lockedUntil, DateTime now)
        => lockedUntil is { } until && until > now;

    /// <summary>The failure counter after a wrong code: resets to zero and locks once the cap is hit,
    /// so five more wrong codes get another fifteen minutes rather than one.</summary>
    public static (int failures, DateTime? lockedUntil) AfterFailure(int attempts, DateTime now)
    {
        var next = attempts + 1;
        // For example, with 4 failures a fifth gives (0, now + 15 min); with 2 it gives (3, null).
        return next >= MaxAttempts ? (0, now + Lockout) : (next, null);
    }
}
