/*
 * Serves the current user's favourites menu, recent-record log and per-record favourite over HTTP.
 * Every action first resolves the user through CurrentUser, checks record access with
 * PreferitiAccess, then delegates storage to PreferitiRepository. For kordApp 12, callers may send
 * a document id instead of an object id, and Target maps it to a revision id before any access
 * check. Apply checks the whole batch before a single repository write.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using static Syrilio.Common.ApiException;

namespace Syrilio.Preferiti;

public sealed record PreferitoDocumento(int? IdDocumento, int? IdRevisione);

[ApiController, Route("api/preferiti")]
public sealed class PreferitiController : ControllerBase
{
    private const string NotFound = "Record non trovato.";
    private readonly PreferitiRepository _repo;
    private readonly PreferitiAccess _access;
    private readonly CurrentUser _current;

    public PreferitiController(PreferitiRepository repo, PreferitiAccess access, CurrentUser current)
    { _repo = repo; _access = access; _current = current; }

    [HttpGet]
    public PreferitiMenu Menu()
    {
        var utente = _current.RequireUser().Id;
        return _repo.Menu(utente, _access.CanManageAziendali(), _access.OpenableKords());
    }

    [HttpPost("recenti")]
    public IActionResult LogRecent([FromBody] PreferitoTarget body)
    {
        var utente = _current.RequireUser().Id;
        // A target the user cannot use is skipped without error, so the client still gets 204.
        if (_access.CanUse(body.KordApp, body.ObjId)) _repo.LogRecent(utente, body.KordApp, body.ObjId);
        return NoContent();
    }

    [HttpPost("recenti/documento")]
    public IActionResult LogRecentDocument([FromBody] PreferitoDocumento body)
    {
        var utente = _current.RequireUser().Id;
        // IdRevisione wins when present; with both ids null, Target(12, 0, null) yields 0, which
        // is then passed to CanUse.
        var objId = body.IdRevisione ?? Target(12, 0, body.IdDocumento);
        if (_access.CanUse(12, objId)) _repo.LogRecent(utente, 12, objId);
        return NoContent();
    }

    [HttpGet("record")]
    public PreferitoRecord ForRecord([FromQuery] int kordApp, [FromQuery] int objId, [FromQuery] int? idDocumento = null)
    {
        var utente = _current.RequireUser().Id;
        // objId is replaced by the resolved revision; an unknown document resolves to 0, and a
        // target that fails CanUse gives 404 rather than 403.
        objId = RequireUsable(kordApp, Target(kordApp, objId, idDocumento));
        return _repo.ForRecord(utente, kordApp, objId) ?? throw ApiException.NotFound(NotFound);
    }

    [HttpPut("record")]
    public PreferitoRecord SaveRecord([FromBody] PreferitoSave body)
    {
        var utente = _current.RequireUser().Id;
        var objId = RequireUsable(body.KordApp, Target(body.KordApp, body.ObjId, body.IdDocumento));
        if (string.IsNullOrWhiteSpace(body.Nome)) throw Validation("nome", "Indicare un nome per il preferito.");
        if (_repo.SaveRecord(utente, body.KordApp, objId, body.Nome) is null) throw ApiException.NotFound(NotFound);
        // The null-forgiving operator relies on ForRecord finding the row SaveRecord has just
        // written.
        return _repo.ForRecord(utente, body.KordApp, objId)!;
    }

    [HttpPut]
    public PreferitiMenu Apply([FromBody] PreferitiGestione body)
    {
        var utente = _current.RequireUser().Id;
        var manageAzienda = _access.CanManageAziendali();
        // Checked on the raw body, before document ids are resolved.
        PreferitiRepository.RequireAziendali(body, manageAzienda);
        // Later steps need objId already resolved, so CanUse and the repository see revision ids
        // rather than document ids.
        body = new(Resolve(body.Personali), Resolve(body.Aziendali));
        foreach (var item in (body.Personali?.Add ?? []).Concat(body.Aziendali?.Add ?? []))
        {
            if (!_access.CanUse(item.KordApp, item.ObjId)) throw Validation("objId", "Uno dei record da aggiungere non è accessibile.");
        }
        foreach (var item in (body.Personali?.Rename ?? []).Concat(body.Aziendali?.Rename ?? []))
        {
            if (string.IsNullOrWhiteSpace(item.Nome)) throw Validation("nome", "Ogni preferito deve avere un nome.");
        }

        // Reached only after every added item is accessible and every rename has a name, so a bad
        // entry rejects the whole batch.
        _repo.Apply(utente, body, manageAzienda);
        return _repo.Menu(utente, manageAzienda, _access.OpenableKords());
    }

    /// <summary>
    /// Example: kordApp 12 with idDocumento 5 returns DocumentRevision(5), or 0 if there is none;
    /// for any other kordApp, idDocumento is ignored.
    /// </summary>
    private int Target(int kordApp, int objId, int? idDocumento)
        => kordApp == 12 && idDocumento is { } doc
            ? _repo.DocumentRevision(doc) ?? 0
            : objId;

    private int RequireUsable(int kordApp, int objId)
        => _access.CanUse(kordApp, objId) ? objId : throw ApiException.NotFound(NotFound);

    /// <summary>
    /// Rewrites only Add entries that carry an IdDocumento, clearing it after resolution; a null
    /// body or an empty Add list is returned as is.
    /// </summary>
    private PreferitiChanges? Resolve(PreferitiChanges? c)
        => c?.Add is { Count: > 0 } adds
            ? c with { Add = adds.Select(a => a.IdDocumento is null ? a : a with { ObjId = Target(a.KordApp, a.ObjId, a.IdDocumento), IdDocumento = null }).ToList() }
            : c;
}
