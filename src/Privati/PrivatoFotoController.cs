/*
 * Serves, replaces and clears the photo of a privato over HTTP. Every action first checks the
 * caller's privilege on the Privati app through CurrentUser and then hands storage to
 * PrivatoWriteRepository. Reads need Execute and writes need Update. A repository call that
 * affects zero rows is reported as not found.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Privati;

/// <summary>
/// Avatar/foto del privato.
/// GET restituisce l'immagine grezza; PUT/DELETE richiedono Update sull'app.
/// </summary>
[ApiController]
[Route("api/privati/{id:int}/foto")]
public sealed class PrivatoFotoController : ControllerBase
{
    /// <summary>
    /// This 8 MB cap is looser than the 16 MB request limit on Put, so an oversized file still
    /// reaches the explicit check and gets a validation error.
    /// </summary>
    private const long MaxBytes = 8 * 1024 * 1024;

    private readonly PrivatoWriteRepository _repo;
    private readonly CurrentUser _current;

    public PrivatoFotoController(PrivatoWriteRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet]
    public IActionResult Get(int id)
    {
        _current.RequirePrivati(Perm.Execute);
        var bytes = _repo.LoadFoto(id);
        if (bytes is null || bytes.Length == 0) return NotFound();

        // L'avatar può cambiare senza cambiare URL: niente cache.
        Response.Headers[HeaderNames.CacheControl] = "no-store";
        return File(bytes, ImageUtil.Sniff(bytes));
    }

    [HttpPut]
    [RequestSizeLimit(16 * 1024 * 1024)]
    public IActionResult Put(int id, IFormFile file)
    {
        _current.RequirePrivati(Perm.Update);
        if (file is null || file.Length == 0)
            throw ApiException.Validation("file", "File mancante");
        if (file.Length > MaxBytes)
            throw ApiException.Validation("file", "File troppo grande (max 8 MB)");

        // The length is already known to be between 1 byte and 8 MB here, so the checked int cast
        // cannot overflow, and the buffer is sized once.
        using var ms = new MemoryStream(checked((int)file.Length));
        file.CopyTo(ms);
        var affected = _repo.SaveFoto(id, ms.ToArray());
        // Zero affected rows means no privato with this id exists.
        if (affected == 0) throw ApiException.NotFound($"Privato {id} inesistente");
        return NoContent();
    }

    [HttpDelete]
    public IActionResult Delete(int id)
    {
        _current.RequirePrivati(Perm.Update);
        if (_repo.ClearFoto(id) == 0) throw ApiException.NotFound($"Privato {id} inesistente");
        return NoContent();
    }
}
