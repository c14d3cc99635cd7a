/*
 * Runs QappDataController.Collegamenti with a repository over Signed.NoDb, so a case that reaches
 * a query ends with the database failure. The earlier outcomes show the order of checks:
 * unsupported module first, then the module gate, then the empty-record shortcut.
 */
using Syrilio.QappCommands;
using Syrilio.QappData;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappDataControllerTests
{
    [Theory]
    [InlineData(12, "E", 5, "404")]   // documents hold no QApp data
    [InlineData(4, "", 5, "403")]     // the module gate runs first
    [InlineData(4, "E", 0, "empty")]  // no record: an empty view, no query
    [InlineData(4, "E", 5, "sql")]
    public void Collegamenti_answers_host_modules_behind_the_gate(int kord, string grants, int recordId, string outcome)
    {
        var user = Signed.As(kord, grants);
        var controller = new QappDataController(new QappDataRepository(new Signed.NoDb()),
            new QappModuleGate(user, null!, null!, null!, null!, null!, null!, null!), user);

        // The empty case expects the shared QappDataView.Empty instance itself, not just an equal
        // view.
        if (outcome == "empty") Assert.Same(QappDataView.Empty, controller.Collegamenti(kord, recordId));
        else if (outcome == "404") Assert.Equal(System.Net.HttpStatusCode.NotFound, Signed.Fails(() => controller.Collegamenti(kord, recordId)).Status);
        else Signed.Outcome(outcome, () => controller.Collegamenti(kord, recordId));
    }
}
