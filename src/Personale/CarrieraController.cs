/*
 * Exposes HTTP endpoints under api/personale for one employee's career entries: listing them,
 * loading the function and qualification lookups, reading the functions held, and creating,
 * updating and deleting entries. Reads need Execute permission on Personale and writes need
 * Update, and each check runs before any repository or service call. Writes go through
 * CarrieraWriteService with a data version: create and update publish the version they get back,
 * while update and delete pass along the version the client sent.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Personale;

[ApiController]
[Route("api/personale")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CarrieraController : ControllerBase {
    private readonly CarrieraRepository _repo;
    private readonly CarrieraWriteService _write;
    private readonly Auth.CurrentUser _current;

    public CarrieraController(CarrieraRepository repo, CarrieraWriteService write, Auth.CurrentUser current)
        { _repo = repo; _write = write; _current = current; }

    [HttpGet("{id:int}/carriera")]
    public List<Carriera> List(int id) {
        _current.RequirePersonale(Perm.Execute);
        return _repo.ForDipendente(id);
    }

    [HttpGet("{id:int}/carriera/lookups")]
    public CarrieraLookups Lookups(int id) {
        _current.RequirePersonale(Perm.Execute);
        // Both lists come back in one response, so the form can fill its function and
        // qualification choices with a single request.
        return new(_repo.Funzioni(), _repo.Qualifiche());
    }

    /// <summary>Funzioni che l’organigramma indica come ricoperte.</summary>
    [HttpGet("{id:int}/carriera/funzioni-ricoperte")]
    public List<FunzioneRicoperta> FunzioniRicoperte(int id) {
        _current.RequirePersonale(Perm.Execute);
        return _repo.FunzioniRicoperte(id);
    }

    [HttpPost("{id:int}/carriera")]
    public IActionResult Create(int id, [FromBody] CarrieraForm form) {
        _current.RequirePersonale(Perm.Update);
        // CreateVersioned returns the new entry id together with the new data version; the version
        // goes out through DataVersionHttp and only the id goes in the body.
        var (cid, v) = _write.CreateVersioned(id, form);
        DataVersionHttp.PublishVersion(this, v);
        return Ok(new { id = cid });
    }

    [HttpPut("{id:int}/carriera/{cid:int}")]
    public IActionResult Update(int id, int cid, [FromBody] CarrieraForm form) {
        _current.RequirePersonale(Perm.Update);
        // The client's version goes into Update, and the version Update returns is published in
        // the same response.
        DataVersionHttp.PublishVersion(this, _write.Update(id, cid, form, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpDelete("{id:int}/carriera/{cid:int}")]
    public IActionResult Delete(int id, int cid) {
        _current.RequirePersonale(Perm.Update);
        // Delete sends the client's version but publishes none, since the response has no content.
        _write.Delete(id, cid, DataVersionHttp.SentVersion(this));
        return NoContent();
    }
}
