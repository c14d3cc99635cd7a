/*
 * Verifies that a signed-in non-administrator gets an ApiException with status Forbidden when
 * testing SMTP, sending a draft test mail or saving mail settings. Subclasses override RequireUser
 * and IsAdmin so that no session or database is needed.
 */
using System.Net;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Opzioni;
using Syrilio.User;
using Syrilio.UserOptions;
using Xunit;

namespace Syrilio.Tests.UserOptions;

public class UserOptionsControllerTests
{
    /// <summary>
    /// The base gets null dependencies and only RequireUser is overridden, so any other CurrentUser
    /// member the controller reached before refusing would fail.
    /// </summary>
    sealed class SignedIn() : CurrentUser(null!, null!)
    {
        public override Utente RequireUser() => new(7, "mrossi", "Mario Rossi", true, true, null);
    }

    /// <summary>
    /// IsAdmin returns the constructor flag for every id without touching the null connection
    /// factory.
    /// </summary>
    sealed class Options(bool admin) : UserOptionsRepository(null!)
    {
        public override bool IsAdmin(int id) => admin;
    }

    static readonly MailOptionsForm Draft = new("ufficio@ditta.it", null, false, "127.0.0.1", 25, false, null, null,
        null, null, null, null, null, null, null, null, null, null, null);

    [Theory]
    [InlineData("test-smtp")]
    [InlineData("test-mail-draft")]
    [InlineData("save-email")]
    public async Task Mail_settings_beyond_a_test_mail_are_for_the_administrator(string action)
    {
        var controller = new UserOptionsController(new SignedIn(), new Options(admin: false), null!, null!, null!);
        // SaveEmail is synchronous, so its result is wrapped in a completed Task and the three
        // actions can share one assertion.
        Func<Task> call = action switch
        {
            "test-smtp" => () => controller.Test("smtp", new MailTestRequest("a@ditta.it"), CancellationToken.None),
            "test-mail-draft" => () => controller.Test("mail", new MailTestRequest("a@ditta.it", Draft), CancellationToken.None),
            _ => () => Task.FromResult(controller.SaveEmail(Draft)),
        };
        var ex = await Assert.ThrowsAsync<ApiException>(call);
        Assert.Equal(HttpStatusCode.Forbidden, ex.Status);
    }
}
