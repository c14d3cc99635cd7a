/*
 * Exposes two GET endpoints under api/interventi returning an intervento's links as a
 * CollegamentiView, either standard or custom-data ones. Both actions follow the same order:
 * Execute permission on interventi, lookup of the intervento's cespite, an open check on that
 * asset, then the repository read with the current user's id.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Interventi;

namespace Syrilio.Collegamenti;

/// <summary>Collegamenti dell'intervento.</summary>
[ApiController]
[Route("api/interventi")]
public sealed class InterventiCollegamentiController : ControllerBase
{
    private readonly CollegamentiRepository _repo;
    private readonly InterventiRepository _interventi;
    private readonly AltreAnagraficheAccess _assets;
    private readonly CurrentUser _current;

    public InterventiCollegamentiController(CollegamentiRepository repo,
                                            InterventiRepository interventi,
                                            AltreAnagraficheAccess assets,
                                            CurrentUser current)
    {
        _repo = repo;
        _interventi = interventi;
        _assets = assets;
        _current = current;
    }

    [HttpGet("{id:int}/collegamenti")]
    public CollegamentiView Get(int id)
    {
        _current.RequireInterventi(Perm.Execute);
        // A null cespite id is answered as intervento not found, before any asset check.
        int assetId = _interventi.CespiteId(id) ?? throw ApiException.NotFound("Intervento non trovato");
        // The asset check needs the cespite id found by the lookup, so it comes second.
        _assets.EnsureCanOpen(assetId);
        return _repo.ForIntervento(id, _current.RequireUser().Id);
    }

    [HttpGet("{id:int}/collegamenti-cdata")]
    public CollegamentiView GetCustomData(int id)
    {
        _current.RequireInterventi(Perm.Execute);
        int assetId = _interventi.CespiteId(id) ?? throw ApiException.NotFound("Intervento non trovato");
        _assets.EnsureCanOpen(assetId);
        // Custom data are keyed by CdataRepository's interventi value, not a RecordLinks one.
        return _repo.ForRecordCustomData(Syrilio.Cdata.CdataRepository.InterventiKordApp, id, _current.RequireUser().Id);
    }
}
