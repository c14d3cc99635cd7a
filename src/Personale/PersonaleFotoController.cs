using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Personale;

// =====================================================================
// PersonaleFotoController — upload/download foto profilo dipendente su
// DB BLOB.
// =====================================================================

/// <summary>
/// GET/PUT/DELETE /api/personale/{id}/foto — foto profilo dipendente.
/// Tutti gli endpoint richiedono
/// Perm.Execute sulla scheda (read) o Update (write).
/// </summary>
[ApiController]
[Route("api/personale/{id:int}/foto")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class PersonaleFotoController : ControllerBase
{
    /// <summary>
    /// Upload cap checked against the form file length; 8 * 1024 * 1024 = 8,388,608 bytes. The
    /// request limit on PUT is twice this to leave room for multipart overhead.
    /// </summary>
    private const long MaxFotoBytes = 8L * 1024 * 1024; // 8 MB safety
    private readonly PersonaleWriteRepository _repo;
    private readonly CurrentUser _current;

    public PersonaleFotoController(PersonaleWriteRepository repo, CurrentUser current)
    {
        _repo = repo; _current = current;
    }

    // GET — ritorna byte[] BLOB col mime-type dedotto.
    [HttpGet]
    public IActionResult Get(int id)
    {
        // Reading needs only Execute on the personale record; write endpoints require Update.
        _current.RequirePersonale(Perm.Execute);
        var data = _repo.LoadFoto(id);
        // A missing row and an empty BLOB both give 404, so clients never receive a zero-length
        // image.
        if (data is null || data.Length == 0) return NotFound();
        var mime = ImageUtil.Sniff(data);
        // Cache-Control no-store: la foto può cambiare (replace via PUT)
        // e non vogliamo stale image fra opening record diversi.
        Response.Headers[HeaderNames.CacheControl] = "no-store";
        return File(data, mime);
    }

    // PUT — upload foto (multipart form data con campo "file").
    [HttpPut]
    [RequestSizeLimit(2 * MaxFotoBytes)] // un po' di headroom multipart
    public IActionResult Upload(int id, IFormFile file)
    {
        _current.RequirePersonale(Perm.Update);
        if (file is null || file.Length == 0)
            throw ApiException.Validation("file", "File mancante");
        if (file.Length > MaxFotoBytes)
            throw ApiException.Validation("file", "File troppo grande (max 8 MB)");
        byte[] data;
        try
        {
            // The cast to int cannot overflow because length was already capped at 8 MB; presizing
            // avoids buffer regrowth.
            using var ms = new MemoryStream((int)file.Length);
            file.CopyTo(ms);
            data = ms.ToArray();
        }
        catch (IOException)
        {
            throw ApiException.Validation("file", "File non leggibile");
        }
        // Zero affected rows means no employee with this id, so the photo is not stored anywhere.
        if (_repo.SaveFoto(id, data) == 0)
            throw ApiException.NotFound("Dipendente " + id + " inesistente");
        return NoContent();
    }

    // DELETE — rimozione foto.
    [HttpDelete]
    public IActionResult Remove(int id)
    {
        _current.RequirePersonale(Perm.Update);
        // Clearing returns rows affected; zero means the employee id does not exist.
        if (_repo.ClearFoto(id) == 0)
            throw ApiException.NotFound("Dipendente " + id + " inesistente");
        return NoContent();
    }
}
