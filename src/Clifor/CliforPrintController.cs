/*
 * Serves printouts for one customer/supplier record. The first path is a catalog of per-user qapp
 * print options. The second is a standard report built from the record's sections and rendered as
 * DOCX or PDF. The third is a qapp report, produced either directly or through a configuration
 * round trip. Each controller action runs the same permission checks on `current` and then hands
 * off to `CliforPrintService` or `RegistryQappPrintService`. The configuration flow takes two
 * requests: `QappConfig` returns launch data, and `QappConfigComplete` later receives a download
 * URL from the client and turns it into a file.
 */
using Syrilio.Auth;
using Syrilio.Printing;
using Microsoft.AspNetCore.Mvc;

namespace Syrilio.Clifor;

/// <summary>Stampe dalla funzionalità, separate ma coerenti con la scheda standard.</summary>
[ApiController]
[Route("api/clifor/{id:int}/stampe")]
[ServiceFilter(typeof(RecordOpenFilter))]
public sealed class CliforPrintController(
    CliforPrintService service,
    RegistryQappPrintService qapps,
    CurrentUser current) : ControllerBase
{
    /// <summary>
    /// Returns the qapp print options for the calling user; a missing record becomes a not-found
    /// error inside `service.Catalog`.
    /// </summary>
    [HttpGet]
    public CliforPrintCatalog Catalog(int id)
    {
        current.RequireClifor(Perm.Execute);
        current.RequirePrintForKordApp(5);
        return service.Catalog(id, current.RequireUser().Id);
    }

    [HttpPost("standard")]
    public IActionResult Standard(int id, [FromBody] RecordPrintOptions options)
    {
        current.RequireClifor(Perm.Execute);
        current.RequirePrintForKordApp(5);
        var user = current.RequireUser();
        // The elevated flag and the DatiP privilege are passed through because they decide what
        // reminders and custom data the service loads.
        var print = service.StandardReport(id, options, user.Id, user.IsElevated,
            current.CliforPrivs().DatiP);
        return File(print.Bytes, print.ContentType, print.FileName);
    }

    [HttpGet("qapp/{commandId:int}")]
    public async Task<IActionResult> Qapp(int id, int commandId,
        CancellationToken cancellationToken)
    {
        current.RequireClifor(Perm.Execute);
        current.RequirePrintForKordApp(5);
        var print = await service.QappReport(id, commandId, current.RequireUser().Id, cancellationToken);
        return File(print.Bytes, print.ContentType, print.FileName);
    }

    [HttpGet("qapp/{commandId:int}/config")]
    public async Task<IActionResult> QappConfig(int id, int commandId,
        CancellationToken cancellationToken)
    {
        current.RequireClifor(Perm.Execute);
        current.RequirePrintForKordApp(5);
        // Verifica esistenza/accesso al record prima di aprire il browser del processo.
        service.Catalog(id, current.RequireUser().Id);
        // The same `5, 0` pair is also passed in `QappReport` and `CompleteConfig`, so these calls
        // must be kept in step.
        var launch = await qapps.LaunchConfig(id, commandId, current.RequireUser().Id, 5, 0, cancellationToken);
        return Ok(launch);
    }

    [HttpPost("qapp/{commandId:int}/complete")]
    public async Task<IActionResult> QappConfigComplete(int id, int commandId,
        [FromBody] QappPrintCompletion input, CancellationToken cancellationToken)
    {
        current.RequireClifor(Perm.Execute);
        current.RequirePrintForKordApp(5);
        // Called only for its not-found check; the catalog it builds is discarded.
        service.Catalog(id, current.RequireUser().Id);
        // `CompleteConfig` receives the command, user and URL but not the record id, so the check
        // above is what ties this request to the record.
        var print = await qapps.CompleteConfig(commandId, current.RequireUser().Id, 5, 0,
            input.DownloadUrl, cancellationToken);
        return File(print.Bytes, print.ContentType, print.FileName);
    }
}

public sealed record CliforQappPrintOption(
    int Id,
    string Caption,
    string Extension,
    bool ConfigFormDefined,
    int Width,
    int Height,
    bool RequireConfirmation = false);

public sealed record CliforPrintCatalog(IReadOnlyList<CliforQappPrintOption> Qapp);

public sealed record QappPrintLaunch(string Url, int Width, int Height);
public sealed record QappPrintCompletion(string DownloadUrl);

/// <summary>
/// Shared result whose three parts the controller passes straight to `File`.
/// </summary>
public sealed record GeneratedPrint(byte[] Bytes, string FileName, string ContentType);

public sealed class CliforPrintService(
    CliforRepository clifor,
    Syrilio.Contatti.ContattoRepository contacts,
    Syrilio.Documenti.DocumentiRepository documents,
    Syrilio.Promemoria.PromemoriaRepository reminders,
    CliforQappPrintRepository qapps,
    RegistryQappPrintService registryQapps,
    Syrilio.Company.CompanyRepository company,
    Syrilio.Cdata.CdataRepository cdata,
    Syrilio.Riferimenti.RiferimentiRepository references,
    Syrilio.Collegati.CollegatiRepository linkedDocuments,
    Syrilio.Collegamenti.CollegamentiRepository links)
{
    public CliforPrintCatalog Catalog(int id, int userId)
    {
        _ = clifor.FindById(id) ?? throw Common.ApiException.NotFound("Cliente/fornitore non trovato.");
        return new CliforPrintCatalog(qapps.List(userId)
            .Select(x => new CliforQappPrintOption(x.Id, x.Caption, x.Extension,
                x.ConfigFormDefined, x.Width, x.Height, x.RequireConfirmation))
            .ToList());
    }

    public GeneratedPrint StandardReport(int id, RecordPrintOptions requested,
        int userId, bool elevated, bool hasDatiP)
    {
        // Normalization must come first because `Selected` reads the normalized section list.
        var options = requested.Normalize();
        // Section keys match case-insensitively, so "Contatti" also selects contacts.
        bool Selected(string key) => options.Sections.Contains(key, StringComparer.OrdinalIgnoreCase);
        var record = clifor.FindById(id) ?? throw Common.ApiException.NotFound("Cliente/fornitore non trovato.");
        var companyInfo = company.GetInfo();
        // Each section is fetched only when the record's own flag and the requested key both hold;
        // otherwise its slot gets an empty list or null. "documenti" feeds two slots, each gated
        // by its own extra option, and "collegamenti" fills two slots under one condition.
        var data = new CliforPrintData(
            record,
            record.ShowContatti && Selected("contatti") ? contacts.ForClifor(id) : [],
            record.ShowIndirizzi && Selected("indirizzi") ? clifor.Indirizzi(id) : [],
            record.ShowDocuments && Selected("documenti") && options.IncludeCommunicationDocuments ? documents.ForClifor(id, userId) : [],
            record.ShowPromemoria && Selected("promemoria") ? reminders.ForClifor(id, userId, elevated) : [],
            companyInfo.Name,
            options.IncludeLogo ? company.GetPrintLogo() : null,
            record.ShowCustomData && Selected("dati-personalizzati")
                ? cdata.ForClifor(id, userId, hasDatiP)
                : null,
            record.ShowReferences && Selected("riferimenti") ? references.ForOwner(5, id) : null,
            record.ShowDocuments && Selected("documenti") && options.IncludeLinkedDocuments
                ? linkedDocuments.ForModule(Syrilio.Collegati.CollegatiModules.Clifor, id)
                : [],
            record.HasCollegamenti && Selected("collegamenti") ? links.ForClifor(id, userId) : null,
            record.HasCollegamenti && Selected("collegamenti") ? links.ForCliforCustomData(id, userId) : null,
            record.HasProgetti && Selected("progetti-collegati") ? clifor.Progetti(id) : []);
        // Falls back to a fixed title when the company name is null.
        var baseName = SafeFileName(record.RagioneSociale ?? "Scheda cliente-fornitore");
        // Any format other than exactly "docx" produces a PDF.
        return options.Format == "docx"
            ? new GeneratedPrint(CliforDocxRenderer.Render(options, data), baseName + ".docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
            : new GeneratedPrint(CliforPdfRenderer.Render(options, data), baseName + ".pdf", "application/pdf");
    }

    public Task<GeneratedPrint> QappReport(int id, int commandId, int userId,
        CancellationToken cancellationToken)
    {
        // Checked before generation, so an unknown id fails with not-found instead of reaching the
        // registry service.
        if (clifor.FindById(id) is null)
            throw Common.ApiException.NotFound("Cliente/fornitore non trovato.");
        return registryQapps.Generate(id, commandId, userId, 5, 0, cancellationToken);
    }

    /// <summary>
    /// Each invalid file-name character is replaced with an underscore and then surrounding
    /// whitespace is trimmed, e.g. " A/B " becomes "A_B".
    /// </summary>
    private static string SafeFileName(string value)
        => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
}
