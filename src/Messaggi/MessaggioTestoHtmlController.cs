using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Upgrade;

namespace Syrilio.Messaggi;

/// <summary>
/// Conversione RTF → HTML del testo dei messaggi, su richiesta del modulo Messaggi.
/// Riusa il <see cref="RtfUpgradeRepository"/> e il <see cref="UpgradeRunner"/>
/// della procedura di aggiornamento.
/// </summary>
[ApiController]
public sealed class MessaggioTestoHtmlController(
    RtfUpgradeRepository rtf, UpgradeRunner runner, CurrentUser current) : ControllerBase
{
    /// <summary>
    /// Single throws if no category, or more than one, has this label; in a static field that
    /// surfaces as a TypeInitializationException on the controller's first use.
    /// </summary>
    private static readonly UpgradeCategory Cat =
        UpgradeCatalog.RtfCategories.Single(c => c.Label == "Messaggi Testo");

    /// <summary>Converte in HTML le righe di <c>TESTO</c> del modulo Messaggi ancora da convertire.
    /// Restituisce il numero di righe convertite.</summary>
    [HttpPost("api/messaggi/converti-testo-html")]
    public IActionResult Convert()
    {
        // La conversione scrive sul database: richiede il privilegio di aggiornamento del modulo Messaggi.
        current.RequireMessaggi(Perm.Update);
        // Checked before the pending count, so a missing column gets its own error code.
        if (!rtf.IsApplicable(Cat))
        {
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "HTML_COLUMN_MISSING",
                "La colonna MSG_MESSAGGI.TESTO_HTML non esiste: eseguire prima lo script di aggiornamento del database");
        }
        // Nothing left to convert is refused as a conflict, not answered with done = 0.
        if (rtf.CountPending(Cat) == 0)
        {
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "ALREADY_DONE", "La conversione è già fatta");
        }
        return Ok(new { done = runner.RunSingleRtf(Cat) });
    }
}
