using Syrilio.Interventi;
using Syrilio.QappCommands;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappModuleGateTests
{
    private static QappModuleGate Gate(int kord, string grants) =>
        new(Signed.As(kord, grants), null!, null!, new InterventiRepository(new Signed.NoDb()), null!, null!, null!, null!);

    [Theory]
    [InlineData(23, "", 0, "403")]     // no Execute on work orders
    [InlineData(23, "E", 5, "sql")]    // an existing order is looked up for its asset
    [InlineData(4, "E", 0, "ok")]      // a new record needs only the module right
    [InlineData(99, "E", 5, "404")]    // module without QApp commands
    [InlineData(43, "", 0, "ok")]      // own calendar, no rows named
    public void Module_right_comes_first_then_the_record(int kord, string grants, int recordId, string outcome)
    {
        void Open() => Gate(kord, grants).EnsureCanOpen(new QappContext(kord, recordId));

        if (outcome == "ok") Open();
        else if (outcome == "404") Assert.Equal(System.Net.HttpStatusCode.NotFound, Signed.Fails(Open).Status);
        else Signed.Outcome(outcome, Open);
    }
}
