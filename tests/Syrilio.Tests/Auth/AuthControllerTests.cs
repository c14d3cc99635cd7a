/*
 * Runs AuthController.Login through fakes for the SQL check, the user lookup, the access log and
 * the MFA settings, then checks each refusal, the failure counter and the access log. A successful
 * login stops at an MFA challenge, with the session holding only the pending step.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Licenza;
using Syrilio.Mfa;
using Syrilio.Ops;
using Syrilio.Tests.Support;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests.Auth;

public class AuthControllerTests
{
    sealed class Sql(bool ok) : SqlAuthService("") { public override bool Authenticate(string username, string password) => ok; }
    sealed class Users(Utente? u) : UtenteRepository(null!) { public override Utente? FindByCodUtente(string codUtente) => u; }
    /// <summary>
    /// Records each logged operation as type:user so the test can compare the whole sequence as one
    /// string.
    /// </summary>
    sealed class Log() : WebAccessLog(new FakeDb(), NullLogger<WebAccessLog>.Instance)
    {
        public readonly List<string> Ops = new();
        public override void Record(string opType, string? codUtente, IPAddress? client) => Ops.Add(opType + ":" + codUtente);
    }
    /// <summary>
    /// MFA enabled with no enrollment sends every accepted user to the enroll step, and the 30
    /// trusted days reach the challenge.
    /// </summary>
    sealed class Mfa() : MfaRepository(null!)
    {
        public override bool IsEnabled() => true;
        public override MfaEnrollment? FindEnrollment(int idUtente) => null;
        public override int? TrustedDeviceDays() => 30;
    }

    /// <summary>
    /// A blank username fails validation before any check and counts no failure, while each later
    /// refusal here counts one; only the inactive user's refusal is written to the log, as
    /// O:spento.
    /// </summary>
    [Theory]
    [InlineData(" ", true, "rossi", "username", 0, "")]
    [InlineData("rossi", false, "rossi", "401", 1, "")]
    [InlineData("rossi", true, null, "403", 1, "")]          // authenticated but not a user of the program
    [InlineData("rossi", true, "spento", "403", 1, "O:spento")]   // a refused access is logged
    [InlineData("rossi", true, "rossi", "enroll", 0, "")]
    public void Login_checks_credentials_user_and_access_then_asks_for_the_second_factor(string username, bool password, string? found, string outcome, int failures, string logged)
    {
        var user = found switch { null => null, "spento" => Http.Rossi with { CodUtente = "spento", Attivo = false }, _ => Http.Rossi };
        // The failure counter is read back from its snapshot at the end of each case.
        var metrics = new UsageMetrics(new WebUserPresence());
        var log = new Log();
        var ctx = Http.Context();
        var controller = new AuthController(new Sql(password), new Users(user), new WebUserPresence(), null!,
            new MfaService(new Mfa(), new EphemeralDataProtectionProvider()),
            new LoginAccessService(new LicenceSeatsGuard(() => LicenceSeats.Unknown, TimeProvider.System, NullLogger.Instance), new FakeDb()),
            metrics, log, new LoginAttemptLimiter()) { ControllerContext = new() { HttpContext = ctx } };

        if (outcome == "enroll")
        {
            // The challenge carries the step, the account and the trusted-device days from the Mfa
            // fake.
            var challenge = Assert.IsType<AuthController.MfaChallenge>(Assert.IsType<OkObjectResult>(controller.Login(new(username, "x"))).Value);
            Assert.Equal(new AuthController.MfaChallenge("enroll", "rossi", 30), challenge);
            Assert.Null(CurrentUser.SessionUser(ctx));                              // not signed in before the second factor
            Assert.Equal(MfaLoginStep.Enroll, ctx.Session.GetObject<MfaPending>(MfaService.PendingKey)!.Step);
        }
        else
        {
            var e = Assert.Throws<ApiException>(() => controller.Login(new(username, "x")));
            // Status cases compare the HTTP code as text, the others the invalid field.
            Assert.Equal(outcome, outcome switch { "401" or "403" => ((int)e.Status).ToString(), _ => e.Field });
        }
        Assert.Equal(failures, metrics.Snapshot().LoginFailures24h);
        Assert.Equal(logged, string.Join(",", log.Ops));
    }
}
