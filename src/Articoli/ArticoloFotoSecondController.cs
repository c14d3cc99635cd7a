/*
 * Serves, replaces and clears the secondary photo of an article, each through one
 * ArticoloWriteRepository call. Reading needs the Execute permission on articles, while upload and
 * delete need Update. An upload is size-checked, buffered fully in memory and then saved. When a
 * write affects zero rows, no article has that id and the caller gets NotFound.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Articoli;

/// <summary>
/// Foto «secondaria» dell'articolo.
/// </summary>
[ApiController]
[Route("api/articoli/{id:int}/foto-second")]
public sealed class ArticoloFotoSecondController : ControllerBase
{
    /// <summary>
    /// Byte cap checked against file.Length; a file over 8 MB but within the 16 MB request limit on
    /// Upload gets this validation message.
    /// </summary>
    private const long MaxFotoBytes = 8 * 1024 * 1024;

    private readonly ArticoloWriteRepository _repo;
    private readonly CurrentUser _current;

    public ArticoloFotoSecondController(ArticoloWriteRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    [HttpGet]
    public IActionResult Get(int id)
    {
        _current.RequireArticoli(Perm.Execute);
        var bytes = _repo.LoadFotoSecond(id);
        // A missing and an empty stored photo are both answered as not found.
        if (bytes is null || bytes.Length == 0) return ImageResponse.NotFound(this);
        return ImageResponse.Send(this, bytes);
    }

    [HttpPut]
    [RequestSizeLimit(16 * 1024 * 1024)]
    public IActionResult Upload(int id, IFormFile file)
    {
        _current.RequireArticoli(Perm.Update);
        if (file is null || file.Length == 0) throw ApiException.Validation("file", "File mancante");
        if (file.Length > MaxFotoBytes) throw ApiException.Validation("file", "File troppo grande (max 8 MB)");

        byte[] bytes;
        try
        {
            // The int cast cannot overflow, because Length was capped at 8 MB above.
            using var ms = new MemoryStream((int)file.Length);
            file.CopyTo(ms);
            bytes = ms.ToArray();
        }
        catch (IOException)
        {
            // Only IOException during the copy becomes a validation error on "file"; other
            // exceptions propagate unchanged.
            throw ApiException.Validation("file", "File non leggibile");
        }

        var rows = _repo.SaveFotoSecond(id, bytes);
        if (rows == 0) throw ApiException.NotFound($"Articolo {id} inesistente");
        return NoContent();
    }

    [HttpDelete]
    public IActionResult Remove(int id)
    {
        _current.RequireArticoli(Perm.Update);
        // Zero rows means no article has this id, so a missing article is reported rather than
        // silently ignored.
        var rows = _repo.ClearFotoSecond(id);
        if (rows == 0) throw ApiException.NotFound($"Articolo {id} inesistente");
        return NoContent();
    }
}
