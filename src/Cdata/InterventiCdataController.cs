/*
 * Serves the data fields of Interventi: read an existing one, build the empty field sections for a
 * new one, and save. Access to an existing intervento goes through Ensure. Ensure hands the
 * repository, asset access and current user to InterventoClosedEdit, with a write flag that is
 * false for reads and true for saves. A draft has no intervento yet, so its check is made on the
 * cespite instead.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Interventi;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// API dei campi dati (CDATA) degli Interventi: privilegi globali + privilegio
/// sui campi dati (DatiP).
/// </summary>
[ApiController]
[Route("api/interventi")]
public sealed class InterventiCdataController : ControllerBase
{
    private readonly CdataRepository _repo;
    private readonly CdataWriteService _write;
    private readonly InterventiRepository _interventi;
    private readonly AltreAnagraficheAccess _assets;
    private readonly CurrentUser _current;

    public InterventiCdataController(CdataRepository repo, CdataWriteService write,
        InterventiRepository interventi, AltreAnagraficheAccess assets,
        CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _interventi = interventi;
        _assets = assets;
        _current = current;
    }

    [HttpGet("{id:int}/cdata")]
    public IReadOnlyList<CdataSection> Read(int id)
    {
        var privs = _current.InterventiPrivs();
        CurrentUser.Require(privs, Perm.Execute);
        Ensure(id);
        return _repo.ForIntervento(id, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpGet("new/cdata")]
    public IReadOnlyList<CdataSection> Draft([FromQuery] int cespiteId, [FromQuery] int tipoOperazioneId)
    {
        var privs = _current.InterventiPrivs();
        CurrentUser.Require(privs, Perm.Insert);
        // The cespite check runs before the type is validated. A request for a cespite the caller
        // may not open fails there, even if tipoOperazioneId is also 0.
        _assets.EnsureCanOpen(cespiteId);
        if (tipoOperazioneId <= 0) throw ApiException.Validation("tipoOperazioneId", "Indicare il tipo intervento");
        return _repo.ForInterventoDraft(tipoOperazioneId, _current.RequireUser().Id, privs.DatiP);
    }

    [HttpPut("{id:int}/cdata")]
    public IActionResult Save(int id, [FromBody] List<CdataValueIn> values)
    {
        var privs = _current.InterventiPrivs();
        CurrentUser.Require(privs, Perm.Update);
        Ensure(id, write: true);
        var userId = _current.RequireUser().Id;
        var editable = _repo.EditableFieldIdsForIntervento(id, userId, privs.DatiP);
        // The constant 23 is passed to the write service, and the editable ids from the line above
        // limit what is stored.
        _write.Save(23, id, values, editable, userId, false);
        return NoContent();
    }

    private void Ensure(int id, bool write = false) =>
        InterventoClosedEdit.Ensure(_interventi, _assets, _current, id, write);
}
