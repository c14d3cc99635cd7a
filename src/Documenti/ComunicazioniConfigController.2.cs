namespace Syrilio.Documenti;

using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;

/// <summary>
/// Configurazione degli allegati delle comunicazioni: config upload (allowlist + cap) e gruppi
/// presenti in un modulo (chiave in <see cref="DocumentiModules.ByKey"/>; 404 se sconosciuto).
/// </summary>
[ApiController]
[Route("api/comunicazioni")]
public sealed class ComunicazioniConfigController : ControllerBase
{
    private readonly DocumentiRepository _repo;
    private readonly Syrilio.Auth.CurrentUser _current;

    public ComunicazioniConfigController(DocumentiRepository repo, Syrilio.Auth.CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>
    /// Record-value di upload config (allowlist estensioni + cap byte server-side).
    /// </summary>
    public sealed record UploadConfig(IReadOnlyList<string> AllowedExtensions, long MaxBytes);

    /// <summary>Config upload del modulo (allowlist + cap) per disabilitare il file picker + pre-check client.</summary>
    [HttpGet("upload-config")]
    public UploadConfig GetUploadConfig()
    {
        _current.RequireUser();
        return new UploadConfig(_repo.AllowedUploadExtensions(), _repo.MaxAllowedBytes());
    }

    /// <summary>
    /// Gruppi distinti presenti nel modulo.
    /// </summary>
    [HttpGet("gruppi/{modulo}")]
    public IReadOnlyList<string> GetGruppi(string modulo)
    {
        _current.RequireUser();
        if (!DocumentiModules.ByKey.TryGetValue(modulo, out DocumentiModuleConfig? m))
            throw new ApiException(System.Net.HttpStatusCode.NotFound, "NOT_FOUND", $"Modulo documenti sconosciuto: {modulo}", null, null);
        return _repo.GroupsForModule(m);
    }
}
