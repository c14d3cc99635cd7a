/*
 * Tests the second-factor steps of MfaController with a pending login stored in the session:
 * enrollment attempts are counted there and the fifth wrong code drops the pending login, while
 * Verify refuses an expired step or a locked user without recording a failure.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Mfa;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Auth;

public class MfaControllerTests
{
    /// <summary>
    /// Fake repository with a fixed company name and enrollment that only counts RecordFailure
    /// calls.
    /// </summary>
    sealed class Repo(MfaEnrollment? enrollment = null) : MfaRepository(null!)
    {
        public int Failures;
        public override string? CompanyName() => "Ditta";
        public override MfaEnrollment? FindEnrollment(int idUtente) => enrollment;
        public override void RecordFailure(int idUtente, int attempts, DateTime? lockedUntil) => Failures++;
    }

    /// <summary>
    /// Seeds the session with the pending login, if any, before building the controller, and
    /// returns the context so the session can be inspected afterwards.
    /// </summary>
    static (MfaController, Microsoft.AspNetCore.Http.HttpContext) Controller(MfaRepository repo, MfaPending? pending)
    {
        var ctx = Http.Context();
        if (pending is not null) ctx.Session.SetObject(MfaService.PendingKey, pending);
        return (new MfaController(new MfaService(repo, new EphemeralDataProtectionProvider()), null!) { ControllerContext = new() { HttpContext = ctx } }, ctx);
    }

    /// <summary>
    /// Expiry is minutes from now, so a negative value gives a step that has already expired.
    /// </summary>
    static MfaPending Pending(MfaLoginStep step, int minutes = 5) => new(Http.Rossi, step, DateTime.UtcNow.AddMinutes(minutes));

    [Theory]
    [InlineData(0, "MFA_INVALID", 1)]
    [InlineData(4, "MFA_EXPIRED", null)]   // the fifth wrong code drops the pending login
    public void A_wrong_enrollment_code_counts_attempts_in_the_session(int attempts, string code, int? kept)
    {
        var (controller, ctx) = Controller(new Repo(), Pending(MfaLoginStep.Enroll));
        var start = controller.StartEnrollment();
        Assert.Equal(("rossi", true), (start.Account, start.OtpAuthUri.StartsWith("otpauth://totp/")));
        // StartEnrollment runs first, then only the attempt count of the stored pending login is
        // overwritten, keeping everything else it set.
        ctx.Session.SetObject(MfaService.PendingKey, ctx.Session.GetObject<MfaPending>(MfaService.PendingKey)! with { EnrollAttempts = attempts });

        var e = Assert.Throws<ApiException>(() => controller.ConfirmEnrollment(new("000000", false)));
        Assert.Equal((HttpStatusCode.Unauthorized, code), (e.Status, e.Code));
        Assert.Equal(kept, ctx.Session.GetObject<MfaPending>(MfaService.PendingKey)?.EnrollAttempts);
    }

    [Fact]
    public void Verify_refuses_an_expired_login_step_and_a_locked_user_without_counting_a_failure()
    {
        var (expired, ctx) = Controller(new Repo(), Pending(MfaLoginStep.Verify, -1));
        Assert.Equal("MFA_EXPIRED", Assert.Throws<ApiException>(() => expired.Verify(new("123456", false))).Code);
        // An expired step is removed from the session entirely.
        Assert.Empty(ctx.Session.Keys);

        var now = DateTime.UtcNow;
        // An enrollment locked until ten minutes from now.
        var repo = new Repo(new MfaEnrollment(5, [1], null, 0, now.AddMinutes(10), now));
        var (locked, _) = Controller(repo, Pending(MfaLoginStep.Verify));
        var e = Assert.Throws<ApiException>(() => locked.Verify(new("123456", false)));
        Assert.Equal((HttpStatusCode.Forbidden, "MFA_LOCKED", 0), (e.Status, e.Code, repo.Failures));
        // Cancelling still answers 204 for the locked user.
        Assert.IsType<NoContentResult>(locked.Cancel());
    }
}
