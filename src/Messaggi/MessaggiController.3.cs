/*
 * Exposes the internal messaging API over HTTP: inbox listing, unread counts, recipients, user
 * options, notifications, message detail, sending, discussion posts, polls and attachment or
 * document downloads. Nearly every action first calls RequireExecute and then hands the current
 * user's id to MessaggiRepository, which does the real work. Sending passes through SendValidated,
 * which checks the attachment setting and each linked record's module permission and visibility
 * before the repository stores the message. Document forwarding first confirms, through
 * RecordDocumentsGate and DocumentiRepository, that the file belongs to a readable record.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;

namespace Syrilio.Messaggi;

[ApiController]
[Route("api/messaggi")]
public sealed class MessaggiController : ControllerBase
{
    private readonly CurrentUser _current;
    private readonly MessaggiRepository _repo;
    private readonly RecordDocumentsGate _recordDocs;
    private readonly DocumentiRepository _documenti;
    private readonly AltriFileOnlyOfficeService _oo;
    /// <summary>
    /// The catalog defines which modules a message may link to: RequireLinkModule rejects any
    /// module number missing from this list, even if the user holds privileges on it, and
    /// LinkModules returns only the entries whose module grants Execute to the current user.
    /// </summary>
    private static readonly MessaggioLinkModule[] LinkModuleCatalog =
    [
        new(14, "Eventi"),
        new(15, "Modelli evento"),
        new(5, "Clienti e Fornitori"),
        new(38, "Progetti"),
        new(7, "Personale"),
        new(4, "Articoli"),
        new(6, "Funzioni"),
        new(46, "Privati"),
        new(22, "Altre anagrafiche"),
        new(23, "Interventi"),
        new(25, "Valutazioni"),
        new(33, "Obiettivi"),
        new(8, "Organigrammi"),
        new(12, "Documenti")
    ];

    public MessaggiController(CurrentUser current, MessaggiRepository repo, RecordDocumentsGate recordDocs, DocumentiRepository documenti, AltriFileOnlyOfficeService oo)
    { _current = current; _repo = repo; _recordDocs = recordDocs; _documenti = documenti; _oo = oo; }

    [HttpGet("access")]
    public MessaggiAccess Access()
    {
        // The first two flags come from the user's messaging rights. The last two are settings
        // read from the repository.
        RequireExecute();
        return new MessaggiAccess(_current.HasMessaggiPers1(), _current.MessaggiPrivs().Update,
            _repo.AllowAttachmentsInMessages(), _repo.ScopeBasedUserVisibilityEnabled());
    }

    [HttpGet]
    public List<MessaggioRow> List([FromQuery] MessaggiBox box = MessaggiBox.Ricevuti)
    {
        RequireExecute();
        return _repo.List(UserId, box);
    }

    [HttpGet("unread-count")]
    public MessaggiUnreadCount UnreadCount()
    {
        RequireExecute();
        return _repo.UnreadCounts(UserId);
    }

    [HttpGet("destinatari")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public List<MessaggioDestinatario> Destinatari()
    {
        RequireExecute();
        return _repo.EligibleRecipients(UserId);
    }

    [HttpGet("user-options")]
    public MessaggiUserOptions UserOptions()
    {
        RequireExecute();
        return _repo.UserOptions(UserId);
    }

    [HttpPut("user-options")]
    public MessaggiUserOptions SaveUserOptions([FromBody] MessaggiUserOptions options)
    {
        RequireExecute();
        return _repo.SaveUserOptions(UserId, options);
    }

    [HttpGet("notifications")]
    public MessaggiNotificationFeed Notifications()
    {
        RequireExecute();
        return _repo.Notifications(UserId);
    }

    [HttpPost("notifications/ack")]
    public IActionResult AcknowledgeNotifications([FromBody] MessaggiNotificationAckRequest request)
    {
        RequireExecute();
        _repo.AcknowledgeNotifications(UserId, request);
        return NoContent();
    }

    [HttpGet("link-modules")]
    public List<MessaggioLinkModule> LinkModules()
    {
        RequireExecute();
        // Filtering by Execute keeps the client from offering modules that RequireLinkModule would
        // later refuse at send time.
        return LinkModuleCatalog.Where(x => _current.PrivsForKordApp(x.KordApp).Execute).ToList();
    }

    [HttpGet("link-items")]
    public List<MessaggioLinkItem> LinkItems(
        [FromQuery] int kordApp,
        [FromQuery] string? q = null,
        [FromQuery] int take = 100)
    {
        RequireExecute();
        // The module check comes before the query, so items of a module not in the catalog or
        // without Execute are never listed. The repository receives take unchanged, with a default
        // of 100.
        RequireLinkModule(kordApp);
        return _repo.LinkItems(kordApp, q, take);
    }

    [HttpGet("link-item")]
    public MessaggioLinkItem LinkItem([FromQuery] int kordApp, [FromQuery] int id)
    {
        RequireExecute();
        RequireLinkModule(kordApp);
        // A null result, meaning the item does not exist or is not returned, becomes a validation
        // error keyed "links", the same error SendValidated raises for a bad link.
        return _repo.LinkItem(kordApp, id)
            ?? throw ApiException.Validation("links", "Valore non valido o riferimento inesistente");
    }

    [HttpGet("{id:int}")]
    public MessaggioDetail Open(int id)
    {
        RequireExecute();
        return _repo.Open(id, UserId, _current.HasMessaggiPers1());
    }

    [HttpGet("{id:int}/preview")]
    public MessaggioDetail Preview(int id)
    {
        RequireExecute();
        return _repo.Preview(id, UserId, _current.HasMessaggiPers1());
    }

    [HttpPost]
    public SendResult Send([FromBody] ComposeRequest request)
    {
        RequireExecute();
        // A plain send has no main file (0, 0) and an empty trusted set, so only links inherited
        // from an origin message can skip the visibility check.
        return SendValidated(request, 0, 0, new HashSet<(int KordApp, int Id)>());
    }

    [HttpPost("inoltra-documento")]
    public SendResult InoltraDocumento([FromBody] InoltraDocumentoRequest request)
    {
        RequireExecute();
        // RequireRead checks read access on the record and yields its config. The file must then
        // appear among that record's listed documents, so a FileId from another record ends in
        // NotFound before anything is sent.
        var cfg = _recordDocs.RequireRead(request.Modulo, request.RecordId);
        var attachment = _documenti.ForModule(cfg, request.RecordId, UserId, true)
            .Any(d => d.Id == request.FileId);
        if (!attachment) throw ApiException.NotFound("Documento non trovato");
        // inoltro 1:1 del documento → il record allegato è un legame fidato
        return SendValidated(request.Messaggio, request.FileId, cfg.Origine,
            new HashSet<(int, int)> { (cfg.Origine, request.RecordId) });
    }

    /// <summary>
    /// The attachment check, link validation and revision check run in this order before
    /// _repo.Send. mainFileId and mainFileOrigin are passed through unchanged. trusted lists
    /// (module, id) pairs the caller has already authorised.
    /// </summary>
    private SendResult SendValidated(ComposeRequest request, int mainFileId, int mainFileOrigin,
        IReadOnlySet<(int KordApp, int Id)> trusted)
    {
        // The setting is enforced both for explicit attachments and for copying the origin
        // message's attachments. A null Allegati counts as zero.
        if ((request.Allegati?.Count ?? 0) > 0 || request.IncludiAllegatiOrigine)
        {
            if (!_repo.AllowAttachmentsInMessages())
                throw ApiException.Validation("allegati", "Gli allegati nei messaggi non sono abilitati");
        }
        // The pattern is false for null, zero and negatives. For those, the source link set is
        // empty and no origin lookup happens.
        var sourceLinks = request.MessaggioOrigineId is > 0
            ? _repo.SourceLinks(request.MessaggioOrigineId!.Value, UserId)
            : [];
        // Links with a non-positive module or id are dropped silently, and duplicates are checked
        // once. For example, (5,10), (5,10) and (0,3) produce a single check on (5,10).
        foreach (var link in (request.Links ?? []).Where(x => x.KordApp > 0 && x.IdItem > 0).DistinctBy(x => (x.KordApp, x.IdItem)))
        {
            RequireLinkModule(link.KordApp);
            // The module permission is always required. The item-level visibility query runs only
            // when MessaggiPolicy says the pair needs it, given the source links and trusted
            // pairs.
            if (MessaggiPolicy.LinkNeedsVisibilityCheck((link.KordApp, link.IdItem), sourceLinks, trusted)
                && !_repo.LinkItemVisible(link.KordApp, link.IdItem))
                throw ApiException.Validation("links", "Valore non valido o riferimento inesistente");
        }
        if (request.RevisioneDocumentoId is > 0)
            RequireLinkModule(12);
        return new SendResult(_repo.Send(UserId, request, _current.HasMessaggiPers1(), mainFileId, mainFileOrigin));
    }

    [HttpGet("{id:int}/compose-seed")]
    public ReplySeed ComposeSeed(int id, [FromQuery] string mode)
    {
        RequireExecute();
        return _repo.ComposeSeed(id, UserId, mode);
    }

    [HttpGet("{id:int}/allegati/{fileId:int}")]
    public IActionResult DownloadAttachment(int id, int fileId)
    {
        RequireExecute();
        var file = _repo.DownloadAttachment(id, fileId, UserId);
        // Content is sent as a generic binary stream under the stored file name, so the browser
        // downloads it rather than rendering it.
        return File(file.Contenuto, "application/octet-stream", file.NomeFile);
    }

    /// <summary>
    /// Both routes lead to the same action and return the same download.
    /// </summary>
    [HttpGet("{id:int}/documento")]
    [HttpGet("{id:int}/documento/download")]
    public IActionResult DownloadDocument(int id)
    {
        RequireExecute();
        var file = _repo.DownloadMainDocument(id, UserId);
        return File(file.Contenuto, "application/octet-stream", file.NomeFile);
    }

    [HttpGet("{id:int}/documento/onlyoffice")]
    public IActionResult DocumentoOnlyOffice(int id, [FromQuery] bool embedded = false)
    {
        RequireExecute();
        var info = _repo.MainDocumentOnlyOfficeInfo(id, UserId);
        // A message without a viewable main document returns 404 rather than an empty config.
        if (info is null) return NotFound();
        // The viewer config is built for the current user. The embedded flag passes through
        // unchanged.
        return Ok(_oo.BuildViewConfigForFile(info.IdDocFile, info.Ext, info.Title, info.Size, _current.RequireUser(), embedded));
    }

    [HttpPut("{id:int}/read")]
    public IActionResult SetRead(int id, [FromBody] SetReadRequest request)
    { RequireExecute(); _repo.SetRead(id, UserId, request.Read); return NoContent(); }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id, [FromQuery] MessaggiBox box)
    { RequireExecute(); _repo.Delete(id, UserId, box); return NoContent(); }

    [HttpPost("{id:int}/posts")]
    public IActionResult Post(int id, [FromBody] DiscussionePostRequest request)
    {
        RequireExecute();
        _repo.Post(id, UserId, request.Testo);
        return NoContent();
    }

    [HttpPut("{id:int}/closed")]
    public IActionResult SetClosed(int id, [FromBody] SetClosedRequest request)
    {
        RequireExecute();
        _repo.SetClosed(id, UserId, request.Closed, _current.HasMessaggiPers1());
        return NoContent();
    }

    [HttpPost("{id:int}/participants")]
    public IActionResult AddParticipants(int id, [FromBody] AddParticipantsRequest request)
    {
        RequireExecute();
        _repo.AddParticipants(id, UserId, request.IdUtenti);
        return NoContent();
    }

    [HttpPost("{id:int}/poll/{pollId:int}")]
    public IActionResult Vote(int id, int pollId)
    { RequireExecute(); _repo.Vote(id, pollId, UserId); return NoContent(); }

    /// <summary>
    /// Resolved again on every access through RequireUser rather than cached in a field.
    /// </summary>
    private int UserId => _current.RequireUser().Id;
    /// <summary>
    /// Every public action calls this as its first step, so messaging Execute rights gate the whole
    /// API.
    /// </summary>
    private void RequireExecute() => _current.RequireMessaggi(Perm.Execute);

    private void RequireLinkModule(int kordApp)
    {
        // Both conditions must hold: the module is in the catalog and the user has Execute on it.
        // Failing either gives a Forbidden error.
        if (!LinkModuleCatalog.Any(x => x.KordApp == kordApp) || !_current.PrivsForKordApp(kordApp).Execute)
            throw ApiException.Forbidden("Permesso negato sul modulo da collegare");
    }

    /// <summary>
    /// Request body for SetClosed. It carries only the desired closed state.
    /// </summary>
    public sealed record SetClosedRequest(bool Closed);
}
