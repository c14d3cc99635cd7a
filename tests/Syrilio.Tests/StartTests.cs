/*
 * Boots the whole program through SyrilioAppFactory, shared by both tests as a class fixture, and
 * checks both the HTTP pipeline and the dependency wiring of every controller.
 */
using System.Net;
using Xunit;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;

namespace Syrilio.Tests;

/// <summary>The program as Program.cs builds it: it starts, and its pipeline answers.</summary>
public class StartTests : IClassFixture<SyrilioAppFactory>
{
    private readonly SyrilioAppFactory _app;

    public StartTests(SyrilioAppFactory app) => _app = app;

    [Fact]
    public async Task A_mapped_route_answers_behind_the_licence_lease()
    {
        // No SQL Server listens, so the lease cannot be read and the licence middleware refuses.
        var response = await _app.CreateClient().GetAsync("/api/company");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("LICENCE_LEASE", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Every_mapped_controller_gets_its_services_from_the_program()
    {
        var feature = new ControllerFeature();
        _app.Services.GetRequiredService<ApplicationPartManager>().PopulateFeature(feature);
        var isService = _app.Services.GetRequiredService<IServiceProviderIsService>();

        // For each controller the constructor with the most parameters is checked. Each parameter
        // without a default that the container cannot supply is listed as Controller(Type).
        var missing = feature.Controllers
            .Select(c => c.AsType())
            .SelectMany(t => t.GetConstructors().OrderByDescending(k => k.GetParameters().Length).First()
                .GetParameters()
                .Where(p => !p.HasDefaultValue && !isService.IsService(p.ParameterType))
                .Select(p => $"{t.Name}({p.ParameterType.Name})"))
            .ToList();

        // The count guard stops an empty missing list from passing when no controllers were
        // discovered.
        Assert.True(feature.Controllers.Count > 50);
        Assert.Empty(missing);
    }
}
