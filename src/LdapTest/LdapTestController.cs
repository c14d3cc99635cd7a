/*
 * Offers the same configuration and test pair on a public route, without the per-user permission
 * check of the general-options controller; each call instead carries a token, in the query string
 * for GET and in the body for POST.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Syrilio.LdapTest;

[ApiController]
[Route("api/public/ldap-test")]
[EnableRateLimiting("public")]
public sealed class LdapTestController : ControllerBase
{
    private readonly LdapTestService _service;

    public LdapTestController(LdapTestService service) => _service = service;

    [HttpGet]
    public ActionResult<LdapTestConfiguration> Configuration([FromQuery] string token) =>
        Ok(_service.GetConfiguration(token));

    [HttpPost]
    public async Task<ActionResult<LdapTestResult>> Test(
        [FromBody] LdapTestRequest request,
        CancellationToken cancellationToken)
    {
        // The whole request, token included, goes to the service, and the cancellation token lets
        // an aborted request stop the test.
        var result = await _service.TestAsync(request, cancellationToken);
        return Ok(result);
    }
}
