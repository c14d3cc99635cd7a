/*
 * Serves read-only HTTP endpoints that return a CollegamentiView of the records linked to an
 * event, article, clifor or Altre Anagrafiche record, plus a check of whether a linked record can
 * be opened. Each action first checks Execute permission for its area through CurrentUser, then
 * reads the current user's id and passes it with the route id to CollegamentiRepository. The event
 * and clifor controllers declare RecordOpenFilter as a service filter, and the event controller
 * also declares EventoVisibleFilter. The Altre Anagrafiche controller calls
 * AltreAnagraficheAccess.EnsureCanOpen in each action instead.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common.Visibility;
using Syrilio.Evento;

namespace Syrilio.Collegamenti;

/// <summary>Collegamenti di un evento.</summary>
[ApiController]
[Route("api/eventi")]
[ServiceFilter(typeof(EventoVisibleFilter))]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public CollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        // The permission check runs before the user is read, so the repository is reached only
        // after both calls return; the user id travels with the event id into ForEvento.
        _current.RequireEventi(Perm.Execute);
        return _repo.ForEvento(id, _current.RequireUser().Id);
    }

    /// <summary>Collegamenti dei record CUSTOMDATA generico.</summary>
    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireEventi(Perm.Execute);
        // The generic custom-data lookup takes a fixed numeric code as its first argument. The
        // controllers pass 14 for events, 4 for articles and 22 for Altre Anagrafiche, while
        // clifor uses its own ForCliforCustomData method.
        return _repo.ForRecordCustomData(14, id, _current.RequireUser().Id);
    }
}

/// <summary>Amministrazione Articoli: collegamenti di UN articolo.</summary>
[ApiController]
[Route("api/articoli")]
public sealed class ArticoloCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public ArticoloCollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>
    /// No service filter is declared on this controller, so in these actions the only check before
    /// the repository call is RequireArticoli.
    /// </summary>
    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.ForArticolo(id, _current.RequireUser().Id);
    }

    /// <summary>Collegamenti dei record CUSTOMDATA generico di un articolo.</summary>
    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        return _repo.ForRecordCustomData(
            4, id, _current.RequireUser().Id);
    }
}

/// <summary>Dettaglio Clifor: collegamenti di un'anagrafica.</summary>
[ApiController]
[Route("api/clifor")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CliforCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;

    public CliforCollegamentiController(CollegamentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        // The action is gated by the clifor permission and the class-level RecordOpenFilter, but
        // not by EventoVisibleFilter.
        _current.RequireClifor(Perm.Execute);
        return _repo.ForClifor(id, _current.RequireUser().Id);
    }

    /// <summary>Collegamenti dei record CUSTOMDATA generico delle Clifor.</summary>
    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireClifor(Perm.Execute);
        // Clifor custom data goes through a dedicated repository method rather than
        // ForRecordCustomData with a numeric code.
        return _repo.ForCliforCustomData(id, _current.RequireUser().Id);
    }
}

/// <summary>
/// Amministrazione Altre Anagrafiche: collegamenti di UN record.
/// L'open del record è imposto dall'access.
/// </summary>
[ApiController]
[Route("api/altre-anagrafiche")]
public sealed class AltreAnagraficheCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly AltreAnagraficheAccess _access;
    private readonly CurrentUser _current;

    public AltreAnagraficheCollegamentiController(
        CollegamentiRepository repo, AltreAnagraficheAccess access, CurrentUser current)
    {
        _repo = repo;
        _access = access;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        _current.RequireAltreAnagrafiche(Perm.Execute);
        // This call takes the place of RecordOpenFilter for this controller. It runs after the
        // permission check and before any repository read, in both actions.
        _access.EnsureCanOpen(id);
        return _repo.ForAltraAnagrafica(id, _current.RequireUser().Id);
    }

    /// <summary>Collegamenti dei record CUSTOMDATA generico di una scheda Altre Anagrafiche.</summary>
    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireAltreAnagrafiche(Perm.Execute);
        // The same open check as in Get is repeated here, because the custom-data endpoint takes
        // the same record id.
        _access.EnsureCanOpen(id);
        return _repo.ForRecordCustomData(
            22, id, _current.RequireUser().Id);
    }
}

/// <summary>Verifica se un record collegato può essere aperto.</summary>
[ApiController]
[Route("api/collegamenti")]
public sealed class CollegamentiAccessController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly CurrentUser _current;
    private readonly RecordOpenGate _open;

    public CollegamentiAccessController(
        CollegamentiRepository repo, CurrentUser current, RecordOpenGate open)
    {
        _repo = repo;
        _current = current;
        _open = open;
    }

    [HttpGet("can-open")]
    public CanOpenResult CanOpen([FromQuery] int kordApp, [FromQuery] int itemId)
    {
        // The user id is resolved up front, even though only the repository branch below uses it.
        var uid = _current.RequireUser().Id;
        // When RecordOpenRule.Applies(kordApp) is true, RecordOpenGate decides without the user
        // id. Otherwise the repository decides with it. For example, a kordApp the rule does not
        // cover goes to _repo.CanOpen(kordApp, itemId, uid).
        return new CanOpenResult(RecordOpenRule.Applies(kordApp)
            ? _open.CanOpen(kordApp, itemId)
            : _repo.CanOpen(kordApp, itemId, uid));
    }
}

/// <summary>
/// Wrapping the bool makes the response a JSON object with one property, such as {"canOpen": true}
/// under ASP.NET Core's default camelCase naming, rather than a bare true or false.
/// </summary>
public sealed record CanOpenResult(bool CanOpen);
