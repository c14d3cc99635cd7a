using Microsoft.AspNetCore.Mvc;
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Documenti;

namespace Syrilio.Evento;

/// <summary>
/// Il wizard pubblico: tutto discende dal guid del link (<c>?info=</c>).
/// </summary>
[ApiController]
[Route("api/public/wizard")]
[Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public")]
public sealed class WizardController : ControllerBase
{
    private readonly WizardService _wizard;
    private readonly WizardDataService _data;
    private readonly WizardDocumentsService _docs;
    private readonly IWizardEventoCreator _creator;
    private readonly WizardUploadGrant _uploads;

    public WizardController(WizardService wizard, WizardDataService data,
        WizardDocumentsService docs, IWizardEventoCreator creator,
        WizardUploadGrant uploads)
    {
        _wizard = wizard;
        _data = data;
        _docs = docs;
        _creator = creator;
        _uploads = uploads;
    }

    /// <summary>Configurazione del wizard.</summary>
    [HttpGet]
    public WizardConfig Load([FromQuery] string info) => _wizard.Load(info);

    /// <summary>I campi personalizzati da compilare.</summary>
    [HttpGet("cdata")]
    public IReadOnlyList<CdataSection> Cdata([FromQuery] string info) =>
        _wizard.LoadCdata(info);

    /// <summary>Dati del wizard dal guid del link.</summary>
    [HttpGet("data")]
    public WizardData Data([FromQuery] string info) => _data.Load(info);

    /// <summary>Logo: binario grezzo derivato dal link.</summary>
    [HttpGet("logo")]
    public IActionResult Logo([FromQuery] string info)
    {
        var bytes = _wizard.Logo(info);
        // An empty logo is treated the same as a missing one, so there is no zero-byte image
        // response.
        if (bytes is null || bytes.Length == 0) return NotFound();
        // Clients may keep the logo for an hour, so a changed logo can show late.
        Response.Headers.CacheControl = "public, max-age=3600";
        return File(bytes, ImageUtil.Sniff(bytes));
    }

    /// <summary>
    /// Caricamento documento dal link del wizard, contro l'evento appena
    /// creato, sotto il limite dei 64 MiB.
    /// </summary>
    [HttpPost("documents")]
    [RequestSizeLimit(67108864)]
    public IActionResult UploadDocument([FromQuery] string info, [FromQuery] int idEvento,
        IFormFile file, [FromHeader(Name = "X-Wizard-Upload-Token")] string? uploadToken)
    {
        // The token is checked before the file is read, so a request without a valid token never
        // has its body read.
        _uploads.RequireValid(info, idEvento, uploadToken);
        var data = DocumentiController.ReadFile(file);
        var id = _docs.Upload(info, idEvento, file?.FileName, data, uploadToken);
        return Ok(new IdResult<int>(id));
    }

    /// <summary>
    /// Crea l'evento dalla pagina pubblica e rilascia il token per l'upload.
    /// </summary>
    [HttpPost("crea")]
    public WizardEventoResult Crea([FromBody] WizardEventoInput input)
    {
        var created = _creator.Create(input);
        // The upload token is tied to this link and the event just created, and is returned only
        // here.
        return created with { UploadToken = _uploads.Create(input.Info, created.IdEvento) };
    }
}
