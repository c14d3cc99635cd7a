/*
 * Returns, in one response, the functions that a given function references and the functions that
 * reference it. Both lists are read only after an Execute permission check.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Funzioni;

[ApiController]
[Route("api/funzioni")]
public sealed class FunzioneRiferimentiController : ControllerBase
{
    private readonly FunzioneRiferimentiRepository _repo;
    private readonly CurrentUser _current;

    public FunzioneRiferimentiController(FunzioneRiferimentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>Funzioni con cui <paramref name="id"/> ha rapporti: riferimenti in uscita e in entrata.</summary>
    [HttpGet("{id:int}/riferimenti")]
    public IActionResult Riferimenti(int id)
    {
        _current.RequireFunzioni(Perm.Execute);
        // The repository's Outgoing list is sent as impattiOn and its Incoming list as
        // puntiControllo, so clients read those names.
        return Ok(new
        {
            impattiOn = _repo.Outgoing(id),
            puntiControllo = _repo.Incoming(id)
        });
    }
}
