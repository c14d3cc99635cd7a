/*
 * Serves read-only settings for the attachments upload area to signed-in users. It returns the
 * allowed extensions and byte limit, and the group names of a documents module picked by key.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Documenti;

/// <summary>
/// Configurazioni/supporto per il modulo Comunicazioni (UploadArea `comunicazioni-attachments`):
/// estensioni/limite upload e lista dei gruppi del registro (per il combo nel dialog
/// «Carica documento»).
/// </summary>
[ApiController]
[Route("api/comunicazioni")]
public sealed class ComunicazioniConfigController : ControllerBase
{
    private readonly DocumentiRepository _repo;
    private readonly CurrentUser _current;

    public ComunicazioniConfigController(DocumentiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    public sealed record UploadConfig(IReadOnlyList<string> AllowedExtensions, long MaxBytes);

    [HttpGet("upload-config")]
    public UploadConfig GetUploadConfig()
    {
        // RequireUser is called before any repository read, in both actions.
        _current.RequireUser();
        return new UploadConfig(_repo.AllowedUploadExtensions(), _repo.MaxAllowedBytes());
    }

    [HttpGet("gruppi/{modulo}")]
    public IReadOnlyList<string> GetGruppi(string modulo)
    {
        _current.RequireUser();
        // The route value must match a key in DocumentiModules.ByKey. An unknown key yields 404
        // with code NOT_FOUND, and the key is echoed in the message.
        if (!DocumentiModules.ByKey.TryGetValue(modulo, out var module))
            throw new ApiException(System.Net.HttpStatusCode.NotFound, "NOT_FOUND", "Modulo documenti sconosciuto: " + modulo);
        return _repo.GroupsForModule(module);
    }
}
