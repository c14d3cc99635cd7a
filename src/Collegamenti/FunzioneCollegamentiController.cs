/*
 * Serves two read-only GET endpoints under api/funzioni that return a funzione's links as a
 * CollegamentiView, either standard or custom-data ones, after checking Execute permission and
 * passing the current user's id.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Collegamenti;

/// <summary>Collegamenti della funzione.</summary>
[ApiController]
[Route("api/funzioni")]
public sealed class FunzioneCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public FunzioneCollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        // The permission check runs before any repository read in both actions.
        _current.RequireFunzioni(Perm.Execute);
        return _repo.ForFunzione(id, _current.RequireUser().Id);
    }

    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireFunzioni(Perm.Execute);
        // Custom data are looked up by the funzione Kord from RecordLinks plus the record id.
        return _repo.ForRecordCustomData(Syrilio.Common.RecordLinks.Funzione.Kord, id, _current.RequireUser().Id);
    }
}
