using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Organigrammi;

/// <summary>Grafico dell'organigramma: lettura e modifica dei nodi.</summary>
[ApiController]
[Route("api/organigrammi")]
public sealed class OrganigrammaGraficoController : ControllerBase
{
    private readonly OrganigrammaRepository _repo;
    private readonly OrganigrammaWriteService _write;
    private readonly CurrentUser _current;

    public OrganigrammaGraficoController(OrganigrammaRepository repo, OrganigrammaWriteService write, CurrentUser current)
    {
        _repo = repo;
        _write = write;
        _current = current;
    }

    /// <summary>Grafico per il client; pubblica la versione dei dati.</summary>
    [HttpGet("{id:int}/grafico")]
    public List<OrgNode> Grafico(int id)
    {
        // Reading needs only Execute. Every change below requires Update.
        _current.RequireOrganigrammi(Perm.Execute);
        // The version goes out with the chart so the client can send it back on the batch save,
        // where it is checked for concurrent edits.
        DataVersionHttp.PublishVersion(this, _repo.GraficoVersion(id));
        return _repo.Grafico(id);
    }

    /// <summary>Funzioni aggiungibili come nodi.</summary>
    [HttpGet("{id:int}/grafico/funzioni-disponibili")]
    public List<FunzioneDisponibile> FunzioniDisponibili(int id)
    {
        _current.RequireOrganigrammi(Perm.Execute);
        return _repo.FunzioniDisponibili(id);
    }

    /// <summary>Aggiungi una funzione come nodo.</summary>
    [HttpPost("{id:int}/grafico/nodi")]
    public IActionResult AddNodo(int id, [FromBody] AddNodoForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        return Ok(new { IdPersona = _write.AddNodo(id, form) });
    }

    /// <summary>Elimina un nodo.</summary>
    [HttpDelete("{id:int}/grafico/nodi/{nid:int}")]
    public IActionResult RemoveNodo(int id, int nid)
    {
        _current.RequireOrganigrammi(Perm.Update);
        _write.RemoveNodo(id, nid);
        return NoContent();
    }

    /// <summary>Sposta un nodo sotto un altro.</summary>
    [HttpPut("{id:int}/grafico/nodi/{nid:int}/parent")]
    public IActionResult MoveNodo(int id, int nid, [FromBody] OrganigrammaParentForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        _write.MoveNodo(id, nid, form.IdPadre);
        return NoContent();
    }

    /// <summary>Modifica proprietà di un nodo (colore, riportati).</summary>
    [HttpPut("{id:int}/grafico/nodi/{nid:int}")]
    public IActionResult UpdateNodo(int id, int nid, [FromBody] NodoPropsForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        _write.UpdateNodoProps(id, nid, form);
        return NoContent();
    }

    /// <summary>Salvataggio batch dello stato del grafico, con la versione dei dati inviata dal client.</summary>
    [HttpPut("{id:int}/grafico")]
    public IActionResult SaveGrafico(int id, [FromBody] GraficoSaveForm form)
    {
        _current.RequireOrganigrammi(Perm.Update);
        // The version the client sent is passed to the save. The version the save returns is
        // published, so the client can save again without reloading the chart.
        DataVersionHttp.PublishVersion(this, _write.SaveGrafico(id, form, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }
}
