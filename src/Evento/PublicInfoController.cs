namespace Syrilio.Evento;

using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;

// stato e informazioni pubbliche di un evento, ricerca sul GUID. Testi dal token del
// modello, fallback ai default. Cercare un GUID inesistente restituisce found=false.
[ApiController]
[Route("api/public")]
[Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public")]
public sealed class PublicInfoController : ControllerBase
{
    private readonly PublicInfoService _svc;
    public PublicInfoController(PublicInfoService svc) => _svc = svc;

    /// <summary>
    /// A missing or blank code still answers normally with Found false, so lookups get no error
    /// status either way.
    /// </summary>
    [HttpGet("stato")]
    public PublicStatoResult Stato([FromQuery] int modello, [FromQuery] string? code) =>
        _svc.Search(modello, code ?? string.Empty);

    /// <summary>
    /// Returns the default title when the template does not exist or does not support public info.
    /// </summary>
    [HttpGet("stato/config")]
    public PublicStatoConfig Config([FromQuery] int modello) => _svc.Config(modello);
}
