using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cdata;

/// <summary>
/// Lookup generico per i campi dati particolari che puntano a un record di modulo: elenco paginato dei candidati
/// (con il contesto di visibilità dell'utente) e label di un id.
/// </summary>
[ApiController]
[Route("api/cdata/lookup")]
public sealed class CdataLookupController(
    CdataLookupRepository repo,
    CurrentUser current,
    VisibilityContextFactory visibility,
    CdataModuleLabel labels) : ControllerBase
{
    [HttpGet("{kind}")]
    public CdataLookupPage Candidates(string kind, [FromQuery] string? q = null,
        [FromQuery] int skip = 0, [FromQuery] int take = 50)
    {
        current.RequireUser();
        // Visibility limits the candidates to records the user may see; a null page means the kind
        // is unknown.
        var page = repo.CandidatesPage(kind, q, skip, take, visibility.Create());
        return page == null ? throw ApiException.NotFound($"Tipo modulo \"{kind}\" sconosciuto") : page;
    }

    /// <summary>Label mostrabile di un record del modulo.</summary>
    [HttpGet("{kind}/{id:int}")]
    public CdataLookupItem Label(string kind, int id)
    {
        current.RequireUser();
        // An unknown kind gives 404 before any record is looked up.
        var typeCode = CdataModuleLabel.TypeCodeOfKind(kind)
            ?? throw ApiException.NotFound($"Tipo modulo \"{kind}\" sconosciuto");
        var label = labels.Label(typeCode, id, visibility.Create()) ?? throw ApiException.NotFound("Record non trovato");
        return new CdataLookupItem(id, label);
    }
}
