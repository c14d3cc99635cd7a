/*
 * Exposes HTTP endpoints to read the status of, download, upload and reset the spreadsheet
 * attached to a record, identified by the kordApp and itemId query values. Every action first
 * checks the module permission through FoglioCalcoloGate and then record-level access through
 * RequireRowAccess. Only after both checks does it call the repository for reads or the write
 * service for changes. Uploads are copied fully into memory and capped at MaxFileBytes before
 * being stored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Interventi;
using Syrilio.Evento;
using Syrilio.Progetti;

namespace Syrilio.FoglioCalcolo;

/// <summary>FoglioCalcoloController.</summary>
[ApiController]
public sealed class FoglioCalcoloController : ControllerBase
{
    /// <summary>Max bytes per upload (50 MB).</summary>
    internal const long MaxFileBytes = 50L * 1024 * 1024;

    private const string XlsxMime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private readonly FoglioCalcoloRepository _repo;
    private readonly FoglioCalcoloWriteService _write; private readonly CurrentUser _current;
    private readonly ProgettiAccess _progettiAccess;
    private readonly AltreAnagraficheAccess? _altreAccess;
    private readonly InterventiRepository? _interventi;
    private readonly HiddenClassGate _hidden;

    public FoglioCalcoloController(FoglioCalcoloRepository repo, FoglioCalcoloWriteService write, CurrentUser current, ProgettiAccess progettiAccess, HiddenClassGate hidden, AltreAnagraficheAccess? altreAccess = null, InterventiRepository? interventi = null) { _repo = repo; _write = write; _current = current; _progettiAccess = progettiAccess; _altreAccess = altreAccess; _interventi = interventi; _hidden = hidden; }

    /// <summary>
    /// Adds per-record checks on top of the module permission; modules with no branch here rely on
    /// that permission alone. Eventi and ModelliEventi are checked only for a positive itemId,
    /// while Progetti, Ente and Intervento are checked for any id.
    /// </summary>
    private void RequireRowAccess(int kordApp, int itemId, bool write = false)
    {
        if (itemId > 0)
        {
            if (kordApp == KordApps.Eventi) _hidden.EnsureEventoVisible(itemId);
            if (kordApp == KordApps.ModelliEventi) _hidden.EnsureModelloVisible(itemId);
        }
        if (kordApp == KordApps.Progetti) _progettiAccess.EnsureCanOpen(itemId);
        // The write flag selects the edit check instead of the open check for Ente, and is passed
        // through unchanged for Intervento.
        if (kordApp == KordApps.Ente) { if (write) _altreAccess!.EnsureCanEdit(itemId); else _altreAccess!.EnsureCanOpen(itemId); }
        if (kordApp == KordApps.Intervento) InterventoClosedEdit.Ensure(_interventi!, _altreAccess!, _current, itemId, write);
    }

    [HttpGet("api/foglio-calcolo")]
    public IActionResult Get([FromQuery] int kordApp, [FromQuery] int itemId)
    {
        // The gate runs first so that an unsupported kordApp is rejected as Forbidden before any
        // record lookup.
        FoglioCalcoloGate.Require(_current, kordApp, Perm.Execute);
        RequireRowAccess(kordApp, itemId);
        return Ok(_repo.Info(new FoglioCalcoloModuleConfig(kordApp), itemId));
    }

    [HttpGet("api/foglio-calcolo/xlsx")]
    public IActionResult Xlsx([FromQuery] int kordApp, [FromQuery] int itemId)
    {
        FoglioCalcoloGate.Require(_current, kordApp, Perm.Execute);
        RequireRowAccess(kordApp, itemId);
        byte[]? bytes = _repo.LoadXlsx(new FoglioCalcoloModuleConfig(kordApp), itemId);
        // The repository returns null both when no spreadsheet exists and when its stored document
        // is not binary; both become 404.
        if (bytes == null) return NotFound();
        return new FileContentResult(bytes, XlsxMime) { FileDownloadName = $"foglio-{itemId}.xlsx" };
    }

    /// <summary>
    /// The 512 MB request limit exceeds the 50 MB file cap, so a file between the two reaches
    /// ReadXlsx and gets a validation error rather than a framework rejection.
    /// </summary>
    [HttpPost("api/foglio-calcolo")]
    [RequestSizeLimit(512L * 1024 * 1024)]
    public IActionResult Save([FromQuery] int kordApp, [FromQuery] int itemId, IFormFile file)
    {
        FoglioCalcoloGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        byte[] xlsx = ReadXlsx(file);
        _write.Save(new FoglioCalcoloModuleConfig(kordApp), itemId, xlsx, _current.RequireUser().Id);
        return NoContent();
    }

    [HttpDelete("api/foglio-calcolo")]
    public IActionResult Reset([FromQuery] int kordApp, [FromQuery] int itemId)
    {
        FoglioCalcoloGate.Require(_current, kordApp, Perm.Update);
        RequireRowAccess(kordApp, itemId, write: true);
        // Reset removes both the spreadsheet link row and its stored file in one transaction.
        _write.Delete(new FoglioCalcoloModuleConfig(kordApp), itemId);
        return NoContent();
    }

    private static byte[] ReadXlsx(IFormFile? file)
    {
        if (file == null || file.Length == 0) throw ApiException.Validation("file", "Foglio di calcolo mancante");
        if (file.Length > MaxFileBytes) throw ApiException.Validation("file", "File troppo grande (max 50 MB)");
        // Length is at most 50 MB (52,428,800 bytes) here, so the int cast cannot overflow, and
        // presizing avoids growing the buffer during the copy.
        using var ms = new MemoryStream((int)file.Length);
        file.CopyTo(ms);
        return ms.ToArray();
    }
}
