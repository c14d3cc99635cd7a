using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Articoli;

/// <summary>The 50-file online photo of an articolo (chk 9679849319952): GET streams the image
/// through <see cref="ImageResponse"/>, PUT replaces it whole, DELETE clears it. Gate:
/// CurrentUser.RequireArticoli(Execute) for GET, Update for writes.</summary>
[ApiController]
[Route("api/articoli/{id:int}/foto")]
public sealed class ArticoloFotoController : ControllerBase
{
    /// <summary>
    /// Size limits: the stored image is capped at 8 MB, while the request limit is 16 MB to leave
    /// room for the multipart overhead.
    /// </summary>
    private const long MaxFotoBytes = 8 * 1024 * 1024;
    private readonly ArticoloWriteRepository _repo;
    private readonly CurrentUser _current;

    public ArticoloFotoController(ArticoloWriteRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet]
    public IActionResult Get(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        var bytes = _repo.LoadFoto(id);
        // A null or zero-length photo gets the same not-found answer as a missing articolo.
        return bytes is { Length: > 0 } ? ImageResponse.Send(this, bytes) : ImageResponse.NotFound(this);
    }

    [HttpPut]
    [RequestSizeLimit(16L * 1024 * 1024)]
    public IActionResult Upload(int id, IFormFile? file)
    {
        _current.RequireArticoli(Perm.Update);
        // A missing file and an empty file are both rejected before any database work.
        if (file is null || file.Length == 0)
            throw ApiException.Validation("file", "File mancante");
        // The whole image arrives in one part and the size is capped before reading.
        if (file.Length > MaxFotoBytes)
            throw ApiException.Validation("file", "File troppo grande (max 8 MB)");
        byte[] bytes;
        try
        {
            // The cast to int is within range because the length was already capped at 8 MB.
            // Presizing the stream avoids buffer regrowth.
            using var ms = new MemoryStream((int)file.Length);
            file.CopyTo(ms);
            bytes = ms.ToArray();
        }
        catch (IOException)
        {
            throw ApiException.Validation("file", "File non leggibile");
        }
        // Zero affected rows is taken to mean the articolo does not exist, so the result is a 404
        // instead of a silent success.
        if (_repo.SaveFoto(id, bytes) == 0)
            throw ApiException.NotFound("Articolo " + id + " inesistente");
        return NoContent();
    }

    [HttpDelete]
    public IActionResult Remove(int id)
    {
        _current.RequireArticoli(Perm.Update);
        // Clearing a photo on an existing articolo still returns 204, even when there was no
        // photo.
        if (_repo.ClearFoto(id) == 0)
            throw ApiException.NotFound("Articolo " + id + " inesistente");
        return NoContent();
    }
}
