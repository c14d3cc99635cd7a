/*
 * Resolves each print-related service from the application's own service provider, so a missing
 * registration or an unresolvable dependency makes GetRequiredService throw.
 */
using Microsoft.Extensions.DependencyInjection;
using Syrilio.Tests;
using Xunit;

namespace Syrilio.Tests.Printing;

/// <summary>The print services as Program.cs registers them, with all they depend on.</summary>
public class PrintServicesTests : IClassFixture<SyrilioAppFactory>
{
    private readonly SyrilioAppFactory _app;

    public PrintServicesTests(SyrilioAppFactory app) => _app = app;

    [Theory]
    [InlineData(typeof(Syrilio.Printing.RegistryPrintService))]
    [InlineData(typeof(Syrilio.Printing.RegistryQappPrintService))]
    [InlineData(typeof(Syrilio.Clifor.CliforPrintService))]
    [InlineData(typeof(Syrilio.Checklist.ChecklistWriteService))]
    public void The_program_builds_the_print_service(Type service)
    {
        // A fresh scope is created because scoped services cannot be resolved from the root
        // provider.
        using var scope = _app.Services.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService(service));
    }
}
