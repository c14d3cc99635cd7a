using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Cruscotti;

/// <summary>
/// API dei cruscotti (web-cruscotti.php). Chiamate AJAX, risposte JSON con discriminator.
/// L'accesso al singolo cruscotto è filtrato per utente; la gestione e la modifica
/// richiedono i permessi amministrativi.
/// </summary>
[ApiController]
[Route("api/cruscotti")]
public sealed class CruscottiController : ControllerBase
{
    private readonly CruscottoAccessService _access;
    private readonly CurrentUser _current;
    private readonly CruscottiRepository _repoRead;
    private readonly CruscottoWriteService _write;
    private readonly CruscottoQueryService _query;
    private readonly CruscottoChartImageService _chart;

    public CruscottiController(CruscottoAccessService access, CurrentUser current,
        CruscottiRepository repoRead, CruscottoWriteService write, CruscottoQueryService query,
        CruscottoChartImageService chart)
    {
        _access = access;
        _current = current;
        _repoRead = repoRead;
        _write = write;
        _query = query;
        _chart = chart;
    }

    /// <summary>
    /// PNG di un grafico query per le email in uscita, nelle dimensioni richieste
    /// (scala % e colori dell'ambiente). L'accesso è quello del grafico in pagina: stessi
    /// permessi del cruscotto. 404 se non c'è immagine (niente cache).
    /// </summary>
    [HttpGet("{id:int}/chart.png")]
    public IActionResult ChartPng(int id, [FromQuery] int scale = 80,
        [FromQuery] string? skin = null)
    {
        // The permission check runs before rendering in every action, so a caller without rights
        // never reaches the service.
        _current.RequireCruscotti(Perm.Execute);
        // The user id is passed so the renderer can apply the same per-user filter as the in-page
        // chart.
        var png = _chart.Render(_current.RequireUser().Id, id, scale, skin);
        // A null result covers both a missing dashboard and one without an image; both give 404.
        return png != null ? File(png, "image/png") : NotFound();
    }

    /// <summary>Albero visibile: gruppi e cruscotti accessibili all'utente.</summary>
    [HttpGet]
    public List<CruscottoNode> Tree()
    {
        _current.RequireCruscotti(Perm.Execute);
        return _access.Tree(_current.RequireUser().Id);
    }

    /// <summary>Intestazione del cruscotto selezionato, o 404 se inesistente o senza accesso.</summary>
    [HttpGet("{id:int}")]
    public IActionResult Detail(int id)
    {
        _current.RequireCruscotti(Perm.Execute);
        var header = _access.Header(_current.RequireUser().Id, id);
        return header is null ? NotFound() : Ok(header);
    }

    /// <summary>Esegue il cruscotto: tabella, grafico embed o esito del comando (Ajax.php).</summary>
    [HttpGet("{id:int}/data")]
    public IActionResult Data(int id)
    {
        _current.RequireCruscotti(Perm.Execute);
        var result = _access.Data(_current.RequireUser().Id, id);
        // Anything other than NotFound or NotQuery is treated as success.
        return result.Outcome switch
        {
            DataOutcome.NotFound => NotFound(),
            DataOutcome.NotQuery => BadRequest(new { code = "NOT_QUERY", message = "Il cruscotto non è di tipo query." }),
            _ => Ok(result.Data),
        };
    }

    /// <summary>
    /// Returns the stored values for the form, which the client sends back unchanged with the PUT
    /// as the optimistic concurrency base.
    /// </summary>
    [HttpGet("{id:int}/edit")]
    public IActionResult Edit(int id)
    {
        // Reading for edit needs only management rights; writing needs RequireCruscottiEdit.
        _current.RequireCruscottiManage();
        var edit = _repoRead.Editable(id);
        return edit is null ? NotFound() : Ok(edit);
    }

    [HttpPost]
    public IActionResult Create([FromBody] CruscottoCreateInput? input)
    {
        _current.RequireCruscottiEdit();
        // A missing body or form is a validation error; a missing permission list is treated as
        // empty.
        if (input?.Form == null) throw ApiException.Validation("form", "Dati del cruscotto mancanti");
        return Ok(new { id = _write.Create(input.Form, input.Permessi ?? []) });
    }

    // Concorrenza ottimistica: la GUI invia la vista di Edit immutata.
    [HttpPut("{id:int}")]
    public IActionResult Update(int id, [FromBody] CruscottoWriteForm form)
    {
        _current.RequireCruscottiEdit();
        _write.Update(id, form);
        return NoContent();
    }

    /// <summary>Diagramma di un grafico embed query.</summary>
    [HttpPut("{id:int}/chart-diagram")]
    public IActionResult SetChartDiagram(int id, [FromBody] CruscottoChartDiagramForm form)
    {
        _current.RequireCruscottiEdit();
        _write.SetChartDiagram(id, form);
        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id)
    {
        _current.RequireCruscottiEdit();
        _write.Delete(id);
        return NoContent();
    }

    [HttpPost("{id:int}/duplica")]
    public IActionResult Duplica(int id, [FromBody] CruscottoDuplicaInput? input)
    {
        _current.RequireCruscottiEdit();
        // Same rule as Create: the form is required, the permissions are optional.
        if (input?.Form == null) throw ApiException.Validation("form", "Dati della copia mancanti");
        return Ok(new { id = _write.DuplicateFrom(id, input.Form, input.Permessi ?? []) });
    }

    /// <summary>Gruppi del select (lookup, datalist nella GUI come in PHP).</summary>
    [HttpGet("groups")]
    public IActionResult Groups()
    {
        _current.RequireCruscottiManage();
        return Ok(_write.Groups());
    }

    /// <summary>Utenti (lookup) per le checkbox dei permessi.</summary>
    [HttpGet("users")]
    public IActionResult Users()
    {
        _current.RequireCruscottiManage();
        return Ok(_write.Users());
    }

    /// <summary>Permessi del cruscotto: utenti con accesso diretto.</summary>
    [HttpGet("{id:int}/permessi")]
    public IActionResult Permessi(int id)
    {
        _current.RequireCruscottiManage();

        // Marca di lettura prima della query.
        var version = _write.PermessiVersion(id);
        // The version is taken first, so a write between the two reads leaves the published
        // version older than the data, and a later save is rejected rather than overwriting.
        var ids = _write.Permessi(id);
        DataVersionHttp.PublishVersion(this, version);
        return Ok(ids);
    }

    [HttpPut("{id:int}/permessi")]
    public IActionResult SetPermessi(int id, [FromBody] CruscottoPermessiForm form)
    {
        _current.RequireCruscottiEdit();
        // The version the client read is passed to the write, which compares it; the new version
        // is published so the client can save again without reloading.
        var sent = DataVersionHttp.SentVersion(this);
        DataVersionHttp.PublishVersion(this, _write.SetPermessi(id, form.UserIds, sent));
        return NoContent();
    }

    // --- Email automatiche (cruscottiMail.php) ----------------------------

    /// <summary>Impostazioni email del cruscotto (testata + destinatari), o 404 se inesistente.</summary>
    [HttpGet("{id:int}/mailsender")]
    public IActionResult Mailsender(int id)
    {
        _current.RequireCruscottiManage();

        // Marca di lettura prima della query: una scrittura nel mezzo rende la marca
        // più vecchia, così il client ricarica invece di salvare parziale.
        var version = _write.MailsenderVersion(id);
        var dto = _repoRead.Mailsender(id);
        // No version is published for a missing dashboard.
        if (dto is null) return NotFound();

        DataVersionHttp.PublishVersion(this, version);
        return Ok(dto);
    }

    [HttpGet("{id:int}/history")]
    public IActionResult History(int id)
    {
        _current.RequireCruscottiManage();
        return Ok(_repoRead.History(id));
    }

    /// <summary>Allegato di una riga History, scaricabile dalla UI. ext: xlsx o png.</summary>
    [HttpGet("history/{historyId:int}/attachment")]
    public IActionResult HistoryAttachment(int historyId, [FromQuery] string ext)
    {
        _current.RequireCruscottiManage();
        // Only "xlsx" and "png" are accepted, mapped to fixed extensions, so the query string
        // never reaches the file lookup or the download name unchanged.
        var safe = ext == "xlsx" ? ".xlsx" : ext == "png" ? ".png" : null;
        if (safe == null) return BadRequest(new { code = "BAD_EXT", message = "Estensione non valida" });

        var bytes = _repoRead.HistoryAttachment(historyId, safe);
        if (bytes == null) return NotFound();

        var type = safe == ".xlsx"
            ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            : "image/png";
        // The name is built only from the numeric id and the whitelisted extension, e.g. id 42 and
        // png give cruscotto_42.png.
        return new FileContentResult(bytes, type) { FileDownloadName = $"cruscotto_{historyId}{safe}" };
    }

    /// <summary>Contatti e-mail con codice (lookup, datalist nella GUI).</summary>
    [HttpGet("contatti")]
    public IActionResult Contatti()
    {
        _current.RequireCruscottiManage();
        return Ok(_repoRead.ContattiLookup());
    }

    [HttpPut("{id:int}/mailsender")]
    public IActionResult SetMailsender(int id, [FromBody] CruscottoMailsenderForm form)
    {
        _current.RequireCruscottiEdit();
        var sent = DataVersionHttp.SentVersion(this);
        DataVersionHttp.PublishVersion(this, _write.SetMailsender(id, form, sent));
        return NoContent();
    }

    [HttpPost("recipients/{recipientId:int}/test")]
    public IActionResult TestRecipient(int recipientId)
    {
        _current.RequireCruscottiEdit();
        return Ok(new { sent = _write.TestRecipient(recipientId) });
    }

    [HttpPost("preview")]
    public IActionResult Preview([FromBody] CruscottoPreviewForm form)
    {
        _current.RequireCruscottiEdit();
        // The query is run as the current user, so results follow that user's visibility.
        var result = _query.Preview(form.CodiceQuery, _current.RequireUser().Id);
        return Ok(new { columns = result.Columns, rows = result.Rows });
    }

    /// <summary>URL di esecuzione del QApp del cruscotto per il web.</summary>
    [HttpGet("{id:int}/qapp-url")]
    public async Task<IActionResult> QappUrl(int id, CancellationToken ct)
    {
        _current.RequireCruscotti(Perm.Execute);
        // Only the QApp action is asynchronous; the request's cancellation token is passed
        // through.
        var result = await _access.QappUrl(_current.RequireUser().Id, id, ct);
        return result.Outcome switch
        {
            QappOutcome.NotFound => NotFound(),
            QappOutcome.NotQapp => BadRequest(new { code = "NOT_QAPP", message = "Il cruscotto non è di tipo QApp." }),
            _ => Ok(new { url = result.Url, message = result.Message, error = result.ErrorMessage }),
        };
    }
}
