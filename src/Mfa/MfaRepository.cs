using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Mfa;

/// <summary>
/// Enrollment row as read for verification. DbNow is the database clock at read time, so lockout
/// comparisons against LockedUntil use the same clock that wrote it.
/// </summary>
public sealed record MfaEnrollment(int IdUtente, byte[] SecretEnc, long? LastStep, int FailedAttempts,
    DateTime? LockedUntil, DateTime DbNow);

/// <summary>One enrolled user, with the moment MFA was enabled.</summary>
public sealed record MfaEnrolledUser(int UserId, DateTime EnabledAt);

/// <summary>MFA persistence: enrollments, the parameters in TAB_PARAMETRI_1, trusted devices
/// and the recovery codes. The parameter columns and the enrollment listing are schema-guarded.
/// The small reads are virtual so the flow can be exercised with a fake in tests.</summary>
public class MfaRepository(IDbConnectionFactory db)
{
    /// <summary>MFA_ENABLED = 'Y' su TAB_PARAMETRI_1. False if the column doesn't exist yet.</summary>
    public virtual bool IsEnabled()
    {
        using var conn = db.Create();
        return conn.ExecuteScalar<int>(
            """
            IF COL_LENGTH('dbo.TAB_PARAMETRI_1', 'MFA_ENABLED') IS NULL SELECT 0
            ELSE EXEC('SELECT CASE WHEN EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE MFA_ENABLED = ''Y'') THEN 1 ELSE 0 END')
            """) == 1;
    }

    /// <summary>Trusted-device lifetime in days (campo di parametri). Null = unlimited.</summary>
    public virtual int? TrustedDeviceDays()
    {
        using var conn = db.Create();
        return conn.ExecuteScalar<int?>(
            """
            IF COL_LENGTH('dbo.TAB_PARAMETRI_1', 'MFA_TRUSTED_DEVICE_DAYS') IS NULL SELECT CAST(NULL AS INT)
            ELSE EXEC('SELECT TOP 1 MFA_TRUSTED_DEVICE_DAYS FROM TAB_PARAMETRI_1')
            """);
    }

    /// <summary>Ragione sociale (DESCR_DITTA_1) of the single client database — the issuer name of
    /// the authenticator app. Null when the row is missing.</summary>
    public virtual string? CompanyName()
    {
        using var conn = db.Create();
        return conn.ExecuteScalar<string?>("SELECT TOP 1 DESCR_DITTA_1 FROM TAB_PARAMETRI_1");
    }

    /// <summary>The enrollment row, or null. <see cref="MfaEnrollment.DbNow"/> is the DB clock.</summary>
    public virtual MfaEnrollment? FindEnrollment(int idUtente)
    {
        using var conn = db.Create();
        return conn.QuerySingleOrDefault<MfaEnrollment>(
            """
            SELECT ID_UTENTE AS IdUtente, SECRET_ENC AS SecretEnc, LAST_STEP AS LastStep,
                   FAILED_ATTEMPTS AS FailedAttempts, LOCKED_UNTIL AS LockedUntil, GETDATE() AS DbNow
            FROM NGT_MFA_UTENTI WHERE ID_UTENTE = @idUtente
            """, new { idUtente });
    }

    /// <summary>Inserts the enrollment and the recovery codes atomically. Returns false if a race
    /// left an enrollment in place (the caller re-evaluates).</summary>
    public virtual bool Enroll(int idUtente, byte[] secretEnc, long step, string? ip, IEnumerable<byte[]> recoveryHashes)
    {
        using var conn = db.Create();
        conn.Open();
        // The enrollment insert and the recovery-code replacement commit together, or neither
        // does.
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        var n = conn.Execute(
            """
            INSERT INTO NGT_MFA_UTENTI (ID_UTENTE, SECRET_ENC, LAST_STEP, FAILED_ATTEMPTS, ENABLED_AT, ENABLED_IP)
            SELECT @idUtente, @secretEnc, @step, 0, GETDATE(), @ip
            WHERE NOT EXISTS (SELECT 1 FROM NGT_MFA_UTENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_UTENTE = @idUtente)
            """, new { idUtente, secretEnc, step, ip }, tx);
        // Zero rows inserted means an enrollment already exists. Rolling back leaves its recovery
        // codes untouched.
        if (n == 0)
        {
            tx.Rollback();
            return false;
        }
        // Codes left from an earlier enrollment are removed so only the new set can be redeemed.
        conn.Execute("DELETE FROM NGT_MFA_RECOVERY WHERE ID_UTENTE = @idUtente", new { idUtente }, tx);
        // Dapper runs the insert once per hash. An empty sequence inserts no codes but still
        // commits the enrollment.
        conn.Execute(
            "INSERT INTO NGT_MFA_RECOVERY (CODE_HASH, ID_UTENTE, CREATED_AT) VALUES (@hash, @idUtente, GETDATE())",
            recoveryHashes.Select(hash => new { hash, idUtente }), tx);
        tx.Commit();
        return true;
    }

    /// <summary>Accepts a TOTP step if it's strictly greater than the last one (anti-replay, atomic).
    /// Successful → resets FAILED_ATTEMPTS and LOCKED_UNTIL.</summary>
    public virtual bool AcceptStep(int idUtente, long step)
    {
        using var conn = db.Create();
        return conn.Execute(
            """
            UPDATE NGT_MFA_UTENTI SET LAST_STEP = @step, FAILED_ATTEMPTS = 0, LOCKED_UNTIL = NULL
            WHERE ID_UTENTE = @idUtente AND (LAST_STEP IS NULL OR LAST_STEP < @step)
            """, new { idUtente, step }) == 1;
    }

    /// <summary>
    /// Writes the counter and lock time as the caller computed them. A row that does not exist is a
    /// silent no-op.
    /// </summary>
    public virtual void RecordFailure(int idUtente, int attempts, DateTime? lockedUntil)
    {
        using var conn = db.Create();
        conn.Execute(
            "UPDATE NGT_MFA_UTENTI SET FAILED_ATTEMPTS = @attempts, LOCKED_UNTIL = @lockedUntil WHERE ID_UTENTE = @idUtente",
            new { idUtente, attempts, lockedUntil });
    }
    /// <summary>
    /// Marks one unused matching code as used and clears the lockout in the same transaction. A
    /// code already used, or belonging to another user, matches nothing and returns false.
    /// </summary>
    public virtual bool ConsumeRecoveryCode(int idUtente, byte[] hash)
    {
        using var conn = db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        var consumed = conn.Execute(
            """
            UPDATE NGT_MFA_RECOVERY SET USED_AT = GETDATE()
            WHERE CODE_HASH = @hash AND ID_UTENTE = @idUtente AND USED_AT IS NULL
            """, new { idUtente, hash }, tx) == 1;
        // The lockout is cleared only when a code was actually consumed.
        if (consumed)
            conn.Execute("UPDATE NGT_MFA_UTENTI SET FAILED_ATTEMPTS = 0, LOCKED_UNTIL = NULL WHERE ID_UTENTE = @idUtente",
                new { idUtente }, tx);
        tx.Commit();
        return consumed;
    }

    /// <summary>
    /// Counts only codes not yet used.
    /// </summary>
    public virtual int RemainingRecoveryCodes(int idUtente)
    {
        using var conn = db.Create();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM NGT_MFA_RECOVERY WHERE ID_UTENTE = @idUtente AND USED_AT IS NULL",
            new { idUtente });
    }

    /// <summary>
    /// Expiry is computed on the DB clock. A lifetime over int.MaxValue seconds overflows the cast.
    /// </summary>
    public virtual void AddTrustedDevice(int idUtente, byte[] tokenHash, TimeSpan lifetime,
        string? userAgent, string? ip)
    {
        using var conn = db.Create();
        conn.Execute(
            """
            INSERT INTO NGT_MFA_DEVICES (TOKEN_HASH, ID_UTENTE, CREATED_AT, EXPIRES_AT, LAST_SEEN_AT, USER_AGENT, IP)
            VALUES (@tokenHash, @idUtente, GETDATE(), DATEADD(SECOND, @seconds, GETDATE()), GETDATE(), @userAgent, @ip)
            """, new
            {
                tokenHash,
                idUtente,
                seconds = (int)lifetime.TotalSeconds,
                userAgent = userAgent is { Length: > 256 } ua ? ua[..256] : userAgent,
                ip
            });
    }

    /// <summary>Refresh LAST_SEEN_AT if the device is valid against the DB clock.
    /// Returns whether the token matched a valid device.</summary>
    public virtual bool TouchTrustedDevice(int idUtente, byte[] tokenHash, int days)
    {
        using var conn = db.Create();
        // A device must pass both its stored expiry and the current parameter's day limit.
        // Lowering the parameter shortens existing devices too.
        return conn.Execute(
            """
            UPDATE NGT_MFA_DEVICES SET LAST_SEEN_AT = GETDATE()
            WHERE TOKEN_HASH = @tokenHash AND ID_UTENTE = @idUtente
              AND EXPIRES_AT > GETDATE() AND DATEADD(DAY, @days, CREATED_AT) > GETDATE()
            """, new { idUtente, tokenHash, days }) == 1;
    }

    /// <summary>The enrolled users (the backoffice status panel). Empty if the enrollment table
    /// doesn't exist yet.</summary>
    public virtual IReadOnlyList<MfaEnrolledUser> ListEnrollments()
    {
        using var conn = db.Create();
        // OBJECT_ID returns NULL when the table is absent, so the listing returns empty instead of
        // failing.
        if (conn.ExecuteScalar<int?>("SELECT OBJECT_ID('dbo.NGT_MFA_UTENTI')") is null) return [];
        return conn.Query<MfaEnrolledUser>(
                "SELECT ID_UTENTE AS UserId, ENABLED_AT AS EnabledAt FROM NGT_MFA_UTENTI ORDER BY ID_UTENTE",
                buffered: true)
            .ToList();
    }

    /// <summary>Backoffice reset: delete the user's enrollment, recovery codes and trusted devices;
    /// the next login re-enrolls. Idempotent.</summary>
    public virtual void Reset(int idUtente)
    {
        using var conn = db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        // Dependent rows are deleted before the enrollment row. Deleting rows that do not exist is
        // harmless, so the reset can be repeated.
        conn.Execute("DELETE FROM NGT_MFA_DEVICES WHERE ID_UTENTE = @idUtente", new { idUtente }, tx);
        conn.Execute("DELETE FROM NGT_MFA_RECOVERY WHERE ID_UTENTE = @idUtente", new { idUtente }, tx);
        conn.Execute("DELETE FROM NGT_MFA_UTENTI WHERE ID_UTENTE = @idUtente", new { idUtente }, tx);
        tx.Commit();
    }
}
