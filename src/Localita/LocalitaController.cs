/*
 * Serves read-only lookup lists over HTTP GET. Each action first calls RequireUser on the injected
 * current user, then returns the repository's list as is.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Localita;

/// <summary>
/// Lookup dictionaries (provinces, states, municipalities) consumed by the
/// web UI pickers.
/// </summary>
[ApiController]
[Route("api/localita")]
public sealed class LocalitaController : ControllerBase
{
    private readonly LocalitaRepository _repo;
    private readonly CurrentUser _current;

    public LocalitaController(LocalitaRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("province")]
    public List<Provincia> Province() { _current.RequireUser(); return _repo.Province(); }

    [HttpGet("stati")]
    public List<Stato> Stati() { _current.RequireUser(); return _repo.Stati(); }

    [HttpGet("comuni")]
    public List<Comune> Comuni([FromQuery] string? q, [FromQuery] string? stato, [FromQuery] int? top)
    {
        _current.RequireUser();
        // A missing search text becomes an empty string and a missing limit becomes 50, while a
        // missing stato is passed on as null.
        return _repo.SearchComuni(q ?? "", stato, top ?? 50);
    }
}
