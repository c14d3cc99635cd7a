/*
 * Returns the links view for a record after an Execute-level check, either its direct links or
 * those tied to its custom data.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Collegamenti;

namespace Syrilio.Privati;

[ApiController]
[Route("api/privati")]
public sealed class PrivatoCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public PrivatoCollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        return _repo.ForPrivato(id, _current.RequireUser().Id);
    }

    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView Cdata(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        // Unlike Get, this variant also passes the fixed value 46 along with the record and user
        // ids.
        return _repo.ForRecordCustomData(46, id, _current.RequireUser().Id);
    }
}
