/*
 * Converts article notes from RTF to HTML, using the upgrade category labelled "Articoli Notes"
 * from the Web Upgrade catalog. The converted count is returned, and a Conflict with code
 * ALREADY_DONE is returned when nothing is pending.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Upgrade;

namespace Syrilio.Articoli;

/// <summary>
/// Endpoint della conversione RTF → HTML delle Note Articoli, espone la stessa macchina del Web Upgrade.
/// </summary>
[ApiController]
public sealed class ArticoloNoteHtmlController : ControllerBase
{
    /// <summary>
    /// Single throws when the label matches zero or several categories; since the field is static,
    /// that failure surfaces as a TypeInitializationException on first use of the controller.
    /// </summary>
    private static readonly UpgradeCategory Cat =
        UpgradeCatalog.RtfCategories.Single(c => c.Label == "Articoli Notes");

    private readonly RtfUpgradeRepository _rtf;
    private readonly UpgradeRunner _runner;
    private readonly CurrentUser _current;

    public ArticoloNoteHtmlController(RtfUpgradeRepository rtf, UpgradeRunner runner, CurrentUser current)
    {
        _rtf = rtf;
        _runner = runner;
        _current = current;
    }

    [HttpPost("api/articoli/converti-note-html")]
    public IActionResult Convert()
    {
        _current.RequireArticoli(Perm.Update);

        // Pending records are counted first, so a repeated call gets a 409 instead of starting an
        // empty run.
        if (_rtf.CountPending(Cat) == 0)
            throw new ApiException(
                System.Net.HttpStatusCode.Conflict,
                "ALREADY_DONE",
                "La conversione è già fatta");

        var converted = _runner.RunSingleRtf(Cat);
        return Ok(new { converted });
    }
}
