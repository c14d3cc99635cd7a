/*
 * Checks QappLaunchService.LaunchUrl and QappLaunchController.LaunchUrl over a Rows repository
 * that returns one fixed launch row and counts minted tokens. Each test can therefore tell whether
 * the privilege and URL checks stop a launch before a token is made.
 */
using Syrilio.QappLaunch;
using Xunit;

namespace Syrilio.Tests.QappLaunch;

public class QappLaunchServiceTests
{
    sealed class Rows(QappLaunchRow? row) : QappLaunchRepository(null!)
    {
        public int Minted;
        public override QappLaunchRow? Resolve(int userId, int idApplicazione) => row;
        public override string MintToken(int userId) { Minted++; return "tk"; }
    }

    /// <summary>
    /// Row varies the web URL, the see privilege and execute; the two leading flags are true and
    /// the remaining rights are off.
    /// </summary>
    static QappLaunchRow Row(string url = "https://q.test/app", string see = "N", bool exec = true)
        => new(url, true, true, see, exec, false, false, false, false, false);

    [Fact]
    public void Launch_url_logs_in_with_a_fresh_token()
    {
        var rows = new Rows(Row());
        var result = new QappLaunchService(rows).LaunchUrl(1, 9);
        Assert.Equal(new QappLaunchResult(QappLaunchOutcome.Ok, "https://q.test/app?CMD=LOGIN&TKN=tk"), result);
        Assert.Equal(1, rows.Minted);
    }

    [Theory]
    [InlineData("https://q.test/app", "3", true, QappLaunchOutcome.Forbidden)]   // PRIV_PERS3 missing
    [InlineData("https://q.test/app", "N", false, QappLaunchOutcome.Forbidden)]
    [InlineData(" ", "N", true, QappLaunchOutcome.NoWebUrl)]
    public void Refused_launches_mint_no_token(string url, string see, bool exec, QappLaunchOutcome outcome)
    {
        // Minted stays 0, so every refusal is decided before MintToken is called.
        var rows = new Rows(Row(url, see, exec));
        Assert.Equal(outcome, new QappLaunchService(rows).LaunchUrl(1, 9).Outcome);
        Assert.Equal(0, rows.Minted);
    }

    [Theory]
    [InlineData(null, 404, "NOT_FOUND")]
    [InlineData("3", 403, "FORBIDDEN")]
    [InlineData(" ", 400, "NO_WEBURL")]
    [InlineData("N", 200, null)]
    public void Launch_controller_answers_each_refusal_with_its_own_status_and_code(string? see, int status, string? code)
    {
        // A null see gives no row, hence 404. A blank see gives a row with a blank URL and see N,
        // hence 400. Any other value keeps the URL.
        var rows = new Rows(see is null ? null : Row(see == " " ? " " : "https://q.test/app", see == " " ? "N" : see));
        var result = (Microsoft.AspNetCore.Mvc.ObjectResult)new QappLaunchController(new QappLaunchService(rows), Signed.As(1, "E")).LaunchUrl(9);
        Assert.Equal(status, result.StatusCode);
        var body = result.Value!;
        // The body is an anonymous object, so its url or code property is read by reflection.
        Assert.Equal(code ?? "https://q.test/app?CMD=LOGIN&TKN=tk", body.GetType().GetProperty(code is null ? "url" : "code")!.GetValue(body));
    }
}
