using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Printing;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Printing;

public class RegistryQappPrintServiceTests
{
    /// <summary>The user's allowed commands, as the command query would answer them.</summary>
    sealed class Commands(params CliforQappPrintCommand[] commands) : CliforQappPrintRepository(new FakeDb())
    {
        public override List<CliforQappPrintCommand> ListForModule(int userId, int kordId, int filterId) => [.. commands];
    }

    static readonly CliforQappPrintCommand ConfigOnly = new(1, "Scheda", "pdf", "PRINT", "http://127.0.0.1:9/app", true, false, 0, 0);
    static readonly CliforQappPrintCommand DirectBadUrl = new(2, "Elenco", "xlsx", "LIST", "ftp://qapp.local", false, true, 0, 0);

    // The refusals come before any token is minted or the QApp is called, so neither is given.
    static RegistryQappPrintService Service() => new(new Commands(ConfigOnly, DirectBadUrl), null!, null!, null!);

    [Theory]
    [InlineData(9, 404)]   // not among the user's commands
    [InlineData(1, 400)]   // needs its configuration form
    [InlineData(2, 400)]   // no http(s) address for the QApp
    public async Task A_direct_qapp_print_is_refused_before_calling_the_qapp(int commandId, int status)
    {
        var error = await Assert.ThrowsAsync<ApiException>(() => Service().Generate(7, commandId, 5, 22, 0, default));
        Assert.Equal(status, (int)error.Status);
    }

    [Fact]
    public async Task A_download_from_another_origin_is_refused() =>
        await Assert.ThrowsAsync<ApiException>(() =>
            Service().CompleteConfig(1, 5, 22, 0, "http://elsewhere.example/file.pdf", default));

    [Fact]
    public void The_catalog_lists_the_options_of_the_allowed_commands() =>
        Assert.Equal(["Scheda", "Elenco"], Service().Catalog(5, 22, 0).Select(o => o.Caption));
}
