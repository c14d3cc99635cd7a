/*
 * Exercises QappCommandService.List and QappCommandsController.List over a fixed set of three
 * command rows. The Commands repository returns rows whose parameters differ only in destination
 * and the showInTools flag, and it reports no filter id, so ordering and destination filtering are
 * what is under test. The controller tests put a module gate for a user on kord 4 in front of the
 * service.
 */
using Syrilio.Common;
using Syrilio.QappCommands;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappCommandServiceTests
{
    private sealed class Commands() : QappCommandRepository(null!)
    {
        public override IReadOnlyList<QappCommandRow> ListForModule(int userId, int kord) =>
        [
            Row(1, """{"destination":"TS","showInTools":true}"""),
            Row(2, """{"destination":"TS"}"""),
            Row(3, """{"destination":"PT"}"""),
        ];

        public override int? FilterIdOf(int kord, int recordId) => null;

        private static QappCommandRow Row(int id, string json) =>
            new(id, 9, "Q", "https://qapp.test/app", "Cap" + id, 14, id, null, true, "N", false, json, true,
                false, false, false, false, false);
    }

    private static readonly QappCommandService Service = new(new Commands(), null!, null!, null!, null!);

    /// <summary>
    /// With record 5, row 2 is a record command and comes before row 1, a tools command, while row
    /// 3 is dropped for its other destination; with record 0 only the tools row is listed.
    /// </summary>
    [Theory]
    [InlineData(5, new[] { 2, 1 })]   // record tab commands first, then the tools
    [InlineData(0, new[] { 1 })]      // a new record lists only the tools
    public void List_keeps_the_destination_and_puts_record_commands_first(int recordId, int[] expected)
    {
        var list = Service.List(1, new QappContext(14, recordId), "TS");
        Assert.Equal(expected, list.Select(c => c.Id));
    }

    [Theory]
    [InlineData("TS", null, "ok")]
    [InlineData("XX", null, "destination")]
    [InlineData("CH", " ", "hook")]
    public void Controller_list_checks_the_destination_after_the_module_gate(string destination, string? hook, string outcome)
    {
        var user = Signed.As(4, "E");
        var gate = new QappModuleGate(user, null!, null!, null!, null!, null!, null!, null!);
        var controller = new QappCommandsController(Service, gate, new Commands(), user);

        // Failures are compared by the Field of the error, which names the rejected input.
        if (outcome == "ok") Assert.Equal([2, 1], controller.List(destination, 4, 5, hook).Select(c => c.Id));
        else Assert.Equal(outcome, Signed.Fails(() => controller.List(destination, 4, 5, hook)).Field);
    }

    [Fact]
    public void Hook_list_refuses_the_close_check_hooks()
    {
        var e = Assert.Throws<ApiException>(() =>
            Service.List(1, new QappContext(14, 5, Hook: "DisplayChiudiDisposizione", DisposizioneId: 9), "CH"));
        Assert.Equal("hook", e.Field);
    }
}
