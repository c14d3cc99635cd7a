/*
 * Serves read-only rubrica endpoints. Each action first has RubricaAccessService enforce Execute
 * and the tab permission, then queries RubricaRepository with the session user id and the matching
 * Pers1 flag. Per-record endpoints also confirm the record is visible to the user before loading
 * its details. Custom-data endpoints return an empty list instead of an error when DatiP is
 * missing.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;

namespace Syrilio.Rubrica;

// Lettura della rubrica. UserId di tutte le query viene dalla sessione: il client non puo' dichiarare
// per conto di chi filtrare.
[ApiController]
[Route("api/rubrica")]
public sealed class RubricaController : ControllerBase
{
    private readonly RubricaAccessService _access;
    private readonly RubricaRepository _repo;

    public RubricaController(RubricaAccessService access, RubricaRepository repo)
    {
        _access = access;
        _repo = repo;
    }

    [HttpGet("access")]
    public RubricaAccess Access()
    {
        // The flag set is returned only after the Execute check, so a user without Execute gets a
        // 403 rather than seeing their own flags.
        _access.RequireExecute();
        return _access.Access();
    }

    [HttpGet("clienti")]
    public List<RubricaClifor> Clienti()
    {
        _access.RequireClienti();
        // Clienti and Fornitori both take the Pers1 flag of CliforApp, not of RubricaApp.
        return _repo.Clienti(_access.UserId, _access.CliforPers1());
    }

    [HttpGet("fornitori")]
    public List<RubricaClifor> Fornitori()
    {
        _access.RequireFornitori();
        return _repo.Fornitori(_access.UserId, _access.CliforPers1());
    }

    [HttpGet("personale")]
    public List<RubricaPersonale> Personale()
    {
        _access.RequirePersonale();
        return _repo.Personale(_access.UserId, _access.PersonalePers1());
    }

    // Dati personalizzati del dipendente selezionato: il dipendente deve essere visibile all'utente e
    // servono i privilegi sui dati personalizzati.
    [HttpGet("personale/{idDip:int}/dati-personalizzati")]
    public List<RubricaCdata> PersonaleDatiPersonalizzati(int idDip)
    {
        _access.RequirePersonale();
        // Uses the same user id and Pers1 flag as the Personale list, so an id the list would not
        // show is refused even when requested directly.
        if (!_repo.IsPersonaleVisible(idDip, _access.UserId, _access.PersonalePers1()))
            throw ApiException.Forbidden("Permesso negato: RUBRICA");
        // Runs only after visibility passed, and an empty result looks the same whether there is
        // no data or no DatiP privilege.
        if (!_access.PersonaleDatiP()) return [];
        return _repo.CdataForPersonale(idDip);
    }

    [HttpGet("privati")]
    public List<RubricaCittadino> Privati()
    {
        _access.RequirePrivati();
        // No user id or Pers1 flag is passed here: only the Privati tab permission gates this
        // list.
        return _repo.Cittadini();
    }

    [HttpGet("conto/{idConto:int}/contatti")]
    public List<RubricaContatto> Contatti(int idConto)
    {
        RequireVisibleClifor(idConto);
        return _repo.Contatti(idConto);
    }

    [HttpGet("conto/{idConto:int}/indirizzi")]
    public List<RubricaIndirizzo> Indirizzi(int idConto)
    {
        RequireVisibleClifor(idConto);
        return _repo.Indirizzi(idConto);
    }

    [HttpGet("conto/{idConto:int}/dati-personalizzati")]
    public List<RubricaCdata> DatiPersonalizzati(int idConto)
    {
        RequireVisibleClifor(idConto);
        if (!_access.CliforDatiP()) return [];
        return _repo.CdataForClifor(idConto);
    }

    /// <summary>
    /// Shared by the three conto endpoints. It requires Execute and at least one of the Clienti or
    /// Fornitori tabs, then passes Pers1 and both tab flags to the repository's visibility check.
    /// </summary>
    private void RequireVisibleClifor(int idConto)
    {
        _access.RequireCliforTab();
        var a = _access.Access();
        if (!_repo.IsCliforVisible(idConto, _access.UserId, _access.CliforPers1(), a.Clienti, a.Fornitori))
            throw ApiException.Forbidden("Permesso negato: RUBRICA");
    }
}
