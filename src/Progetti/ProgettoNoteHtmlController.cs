/*
 * Runs the RTF-to-HTML upgrade for the category labelled "Progetti Notes" through a POST endpoint
 * and returns the converted count as JSON. The caller needs update permission on projects. When
 * nothing is pending, the endpoint refuses with 409 instead of starting a run.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Upgrade;

namespace Syrilio.Progetti;

/// <summary>
/// Converte le note RTF dei progetti in HTML (categoria "Progetti Notes").
/// </summary>
[ApiController]
public sealed class ProgettoNoteHtmlController : ControllerBase
{
    private readonly RtfUpgradeRepository _rtf;
    private readonly UpgradeRunner _runner;
    private readonly CurrentUser _current;

    public ProgettoNoteHtmlController(RtfUpgradeRepository rtf, UpgradeRunner runner, CurrentUser current)
    {
        _rtf = rtf;
        _runner = runner;
        _current = current;
    }

    [HttpPost("api/progetti/converti-note-html")]
    public IActionResult Convert()
    {
        // The permission check runs first, so an unauthorized caller never reaches the
        // pending-count query.
        _current.RequireProgetti(Perm.Update);
        // A pending count of zero answers with Conflict and the code ALREADY_DONE.
        if (_rtf.CountPending(Cat) == 0)
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "ALREADY_DONE", "La conversione è già fatta");
        var converted = _runner.RunSingleRtf(Cat);
        return Ok(new { converted });
    }

    /// <summary>
    /// Single throws unless exactly one catalog category has this label. Because the field is a
    /// static initializer, that failure appears on first use of the controller type.
    /// </summary>
    private static readonly UpgradeCategory Cat =
        UpgradeCatalog.RtfCategories.Single(c => c.Label == "Progetti Notes");
}
