/*
 * Serves QApp data over HTTP: grouped QApp data for a record of a host module, and an
 * application's icon. Collegamenti rejects kords that aren't hosts and asks the module gate to
 * allow the context. It then reads the repository only when recordId is positive; otherwise it
 * returns the empty view. AppIcon requires a current user and sends the stored bytes with a
 * content type derived from them.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;

namespace Syrilio.QappData;

[ApiController]
[Route("api/qapp-data")]
public sealed class QappDataController : ControllerBase
{
    private readonly QappDataRepository _repo;
    private readonly QappModuleGate   _gate;
    private readonly CurrentUser      _current;

    public QappDataController(QappDataRepository repo, QappModuleGate gate, CurrentUser current)
    { _repo = repo; _gate = gate; _current = current; }

    /// <summary>
    /// Dati QApp applicabili al record.
    /// Il kord QAPP identifica il modulo chiamante: senza record la vista è vuota.
    /// </summary>
    [HttpGet("collegamenti")]
    public QappDataView Collegamenti([FromQuery] int kord, [FromQuery] int recordId = 0)
    {
        if (!QappRcRules.IsHostKord(kord))
            throw ApiException.NotFound("Modulo non disponibile per i dati QApp.");
        // Only kord and recordId are set on the gate context; every other field is null.
        _gate.EnsureCanOpen(new QappContext(kord, recordId, null, null, null, null, null, null, null));

        return recordId > 0
            ? QappDataViews.Group(_repo.ForRecord(kord, recordId))
            : QappDataView.Empty;
    }

    /// <summary>Icona dell'applicativo QApp.</summary>
    [HttpGet("apps/{id:int}/icon")]
    public IActionResult AppIcon(int id)
    {
        _current.RequireUser();
        var icon = _repo.AppIcon(id);
        // A null icon and a zero-length icon both get the same not-found image response.
        if (icon == null || icon.Length == 0) return ImageResponse.NotFound(this);
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return ImageResponse.Send(this, icon, QappIcon.ContentTypeOf(icon));
    }
}
