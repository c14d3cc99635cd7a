/*
 * Exposes a GET and a POST for the general-options area: GET returns the saved LDAP server
 * settings, and POST runs the service's saved-settings test with the username and password from
 * the body. Both actions first look up the privileges the current user holds for the app key of
 * the "generali" options area and check Execute and Update on them. Calls share the "public"
 * rate-limit policy.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Syrilio.Auth;
using Syrilio.Opzioni;

namespace Syrilio.LdapTest;

public sealed record GeneralOptionsLdapTestRequest(
    string Username,
    string Password);

[ApiController]
[Route("api/opzioni/generali/ldap-test")]
[EnableRateLimiting("public")]
public sealed class GeneralOptionsLdapTestController : ControllerBase
{
    private readonly CurrentUser _current;
    private readonly LdapTestService _service;

    public GeneralOptionsLdapTestController(
        CurrentUser current,
        LdapTestService service)
    {
        _current = current;
        _service = service;
    }

    private void RequirePermission()
    {
        // Single throws if the catalog has no "generali" area or more than one, so the request
        // fails before any privilege check.
        var area = OpzioniCatalog.Areas
            .Single(a => a.Key == "generali");
        var privilegi = _current.PrivsForKordApp(area.KordApp);
        CurrentUser.Require(privilegi, Perm.Execute);
        CurrentUser.Require(privilegi, Perm.Update);
    }

    [HttpGet]
    public ActionResult<LdapTestConfiguration> Configuration()
    {
        RequirePermission();
        return Ok(_service.GetSavedConfiguration());
    }

    [HttpPost]
    public async Task<ActionResult<LdapTestResult>> Test(
        [FromBody] GeneralOptionsLdapTestRequest request,
        CancellationToken cancellationToken)
    {
        // The check runs before the credentials reach the service.
        RequirePermission();
        var result = await _service.TestSavedAsync(
            request.Username,
            request.Password,
            cancellationToken);
        return Ok(result);
    }
}
