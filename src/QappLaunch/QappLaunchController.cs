using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.QappLaunch;

/// <summary>
/// Endpoint del mini-menu laterale: un solo GET che restituisce l'URL
/// per aprire la QApp target.
/// Esito negato separato: FORBIDDEN, NO_WEBURL, NOT_FOUND.
/// </summary>
[ApiController]
[Route("api/qapps")]
public sealed class QappLaunchController : ControllerBase {
    private readonly QappLaunchService _service;
    private readonly CurrentUser _current;

    public QappLaunchController(QappLaunchService service, CurrentUser current) {
        _service = service;
        _current = current;
    }

    /// <summary>GET /api/qapps/{idApplicazione}/launch-url — URL per l'apertura nel browser.</summary>
    [HttpGet("{idApplicazione:int}/launch-url")]
    public IActionResult LaunchUrl(int idApplicazione) {
        var user = _current.RequireUser();
        var result = _service.LaunchUrl(user.Id, idApplicazione);
        // Each denial keeps its own status and code (404 NOT_FOUND, 403 FORBIDDEN, 400 NO_WEBURL)
        // so the menu can tell them apart. Any other outcome returns the URL.
        return result.Outcome switch {
            QappLaunchOutcome.NotFound => NotFound(new { code = "NOT_FOUND", message = "QApp non trovata." }),
            QappLaunchOutcome.Forbidden => StatusCode(StatusCodes.Status403Forbidden,
                new { code = "FORBIDDEN", message = "Permesso negato sulla QApp." }),
            QappLaunchOutcome.NoWebUrl => BadRequest(new { code = "NO_WEBURL", message = "La QApp non ha un indirizzo web configurato." }),
            _ => Ok(new { url = result.Url }),
        };
    }
}
