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
        var rows = new Rows(Row(url, see, exec));
        Assert.Equal(outcome, new QappLaunchService(rows).LaunchUrl(1, 9).Outcome);
        Assert.Equal(0, rows.Minted);
    }
}
