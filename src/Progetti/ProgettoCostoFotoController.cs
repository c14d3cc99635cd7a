using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Lettura, caricamento e rimozione della foto di un costo progetto. La lettura
/// richiede l'accesso al progetto; caricamento e rimozione richiedono la modifica.
/// </summary>
[ApiController]
[Route("api/progetti/{id:int}/costi/{idCosto:int}/foto")]
public sealed class ProgettoCostoFotoController(
    CostiWriteRepository repo,
    ProgettiAccess access,
    ProgettiEditGate gate,
    CurrentUser current) : ControllerBase
{
    // Dimensione massima della foto caricata (8 MB).
    private const long MaxFotoBytes = 8L * 1024 * 1024;

    [HttpGet]
    public IActionResult Get(int id, int idCosto)
    {
        current.RequireProgetti(Perm.Execute);
        access.EnsureCanOpen(id);
        int idUtente = current.RequireUser().Id;
        // A null result from the repository becomes an empty array, so "no photo" and "no such
        // cost" both end as 404. The tutte flag passed to the repository comes from the gate's
        // CostiTutte check for this project.
        var bytes = repo.LoadFoto(id, idCosto, idUtente, tutte: gate.CostiTutte(id)) ?? [];
        if (bytes.Length == 0)
            return NotFound();
        // no-store stops clients from serving a cached photo after it has been replaced or
        // removed.
        Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] = "no-store";
        // The content type is taken from the bytes themselves, not from what was uploaded.
        return File(bytes, ImageUtil.Sniff(bytes));
    }

    /// <summary>
    /// The request limit is twice the file limit, leaving room for multipart overhead. This way an
    /// oversized file reaches the explicit check and gets a validation error instead of a rejected
    /// request.
    /// </summary>
    [HttpPut]
    [RequestSizeLimit(MaxFotoBytes * 2)]
    public IActionResult Upload(int id, int idCosto, IFormFile? file)
    {
        // Permission is checked before the file is read, so unauthorised callers never cause the
        // upload to be buffered.
        gate.EnsureCanEdit(id);
        if (file == null || file.Length == 0) throw ApiException.Validation("file", "File mancante");
        if (file.Length > MaxFotoBytes) throw ApiException.Validation("file", "File troppo grande (max 8 MB)");
        byte[] bytes;
        try
        {
            // The cast to int is safe because the length is already capped at 8 MB. Pre-sizing the
            // stream avoids regrowing it.
            using var ms = new MemoryStream((int)file.Length);
            file.CopyTo(ms);
            bytes = ms.ToArray();
        }
        catch (IOException) { throw ApiException.Validation("file", "File non leggibile"); }
        // Zero affected rows means no cost with this id exists in this project.
        int n = repo.SaveFoto(id, idCosto, bytes);
        if (n == 0) throw ApiException.NotFound("Costo " + idCosto + " inesistente");
        return NoContent();
    }

    [HttpDelete]
    public IActionResult Remove(int id, int idCosto)
    {
        // The edit gate runs before any write, just as in Upload.
        gate.EnsureCanEdit(id);
        int n = repo.ClearFoto(id, idCosto);
        if (n == 0) throw ApiException.NotFound("Costo " + idCosto + " inesistente");
        return NoContent();
    }
}
