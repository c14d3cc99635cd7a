/*
 * Exposes the internal message endpoints. Every action first calls RequireExecute to check the
 * Execute permission on messages, then hands the current user's id to MessaggiRepository. All
 * sends pass through SendValidated, which checks the attachments switch, then the linked records
 * against LinkModuleCatalog and the user's module privileges, then a Documenti revision.
 * Forwarding a record's document first proves read access through RecordDocumentsGate and
 * DocumentiRepository, and that record's link is then trusted. The download and viewing routes
 * read the main document's OnlyOffice info and run the obsolete-document gate. Opening the
 * document in the viewer also logs the read.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.User;

namespace Syrilio.Messaggi;

/// <summary>Messaggi interni e discussioni: ogni azione richiede il permesso Execute sui messaggi.</summary>
[ApiController]
[Route("api/messaggi")]
public sealed class MessaggiController(
    CurrentUser current,
    MessaggiRepository repo,
    RecordDocumentsGate recordDocs,
    DocumentiRepository documenti,
    AltriFileOnlyOfficeService oo,
    MessageDocumentReadLog readLog) : ControllerBase
{
    /// <summary>
    /// Lists the only modules whose records can be linked to a message. The number is the kordApp
    /// used in privilege checks, and LinkModules returns the entries in this order.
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

    [HttpGet("access")]
    public MessaggiAccess Access()
    {
        // Each public action opens with this check, so later steps can assume the caller holds
        // Execute on messages.
        RequireExecute();
        // The first flag comes from HasMessaggiPers1, the same flag Open, Preview, Send and
        // SetClosed pass to the repository.
        return new MessaggiAccess(
            current.HasMessaggiPers1(),
            repo.AllowAttachmentsInMessages(),
            repo.ScopeBasedUserVisibilityEnabled());
    }

    /// <summary>
    /// When the query omits the box, the received box is listed.
    /// </summary>
    [HttpGet]
    public List<MessaggioRow> List([FromQuery] MessaggiBox box = MessaggiBox.Ricevuti)
    {
        RequireExecute();
        return repo.List(UserId, box);
    }

    [HttpGet("unread-count")]
    public MessaggiUnreadCount UnreadCount()
    {
        RequireExecute();
        return repo.UnreadCounts(UserId);
    }

    /// <summary>
    /// NoStore keeps browsers and proxies from caching the list, so each call returns the
    /// recipients eligible right now.
    /// </summary>
    [HttpGet("destinatari")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public List<MessaggioDestinatario> Destinatari()
    {
        RequireExecute();
        return repo.EligibleRecipients(UserId);
    }

    [HttpGet("user-options")]
    public MessaggiUserOptions UserOptions()
    {
        RequireExecute();
        return repo.UserOptions(UserId);
    }

    [HttpPut("user-options")]
    public MessaggiUserOptions SaveUserOptions([FromBody] MessaggiUserOptions options)
    {
        RequireExecute();
        return repo.SaveUserOptions(UserId, options);
    }

    [HttpGet("notifications")]
    public MessaggiNotificationFeed Notifications()
    {
        RequireExecute();
        return repo.Notifications(UserId);
    }

    [HttpPost("notifications/ack")]
    public IActionResult AcknowledgeNotifications([FromBody] MessaggiNotificationAckRequest request)
    {
        RequireExecute();
        repo.AcknowledgeNotifications(UserId, request);
        return NoContent();
    }

    [HttpGet("link-modules")]
    public List<MessaggioLinkModule> LinkModules()
    {
        RequireExecute();
        // Applies the same per-module Execute test as RequireLinkModule, so the client only sees
        // modules that a send would accept.
        return LinkModuleCatalog.Where(x => current.PrivsForKordApp(x.KordApp).Execute).ToList();
    }

    /// <summary>
    /// The controller passes take (default 100) and q to the repository without clamping them.
    /// </summary>
    [HttpGet("link-items")]
    public List<MessaggioLinkItem> LinkItems([FromQuery] int kordApp, [FromQuery] string? q = null, [FromQuery] int take = 100)
    {
        RequireExecute();
        RequireLinkModule(kordApp);
        return repo.LinkItems(kordApp, q, take);
    }

    [HttpGet("link-item")]
    public MessaggioLinkItem LinkItem([FromQuery] int kordApp, [FromQuery] int id)
    {
        RequireExecute();
        RequireLinkModule(kordApp);
        // A null lookup becomes the same validation error on "links" that SendValidated raises for
        // a link that fails its visibility check.
        return repo.LinkItem(kordApp, id) ?? throw ApiException.Validation("links", "Valore non valido o riferimento inesistente");
    }

    [HttpGet("{id:int}")]
    public MessaggioDetail Open(int id)
    {
        RequireExecute();
        return repo.Open(id, UserId, current.HasMessaggiPers1());
    }

    [HttpGet("{id:int}/preview")]
    public MessaggioDetail Preview(int id)
    {
        RequireExecute();
        return repo.Preview(id, UserId, current.HasMessaggiPers1());
    }

    [HttpPost]
    public SendResult Send([FromBody] ComposeRequest request)
    {
        RequireExecute();
        // A plain send has no main file (0, 0) and no trusted links, so every link not taken from
        // the source message is checked for visibility.
        return SendValidated(request, 0, 0, new HashSet<(int KordApp, int IdItem)>());
    }

    /// <summary>
    /// Invia un messaggio con un documento del record come allegato principale. Chi inoltra deve
    /// poter leggere il record e il documento: più restrittivo di solo mittente/destinatario.
    /// </summary>
    [HttpPost("inoltra-documento")]
    public SendResult InoltraDocumento([FromBody] InoltraDocumentoRequest request)
    {
        RequireExecute();
        // Checks that the caller may read the record and returns the module configuration whose
        // Origine identifies the record's module below.
        DocumentiModuleConfig cfg = recordDocs.RequireRead(request.Modulo, request.RecordId);
        // The file must be among the documents listed for this user on this record, so a file id
        // belonging to another record gives 404.
        if (!documenti.ForModule(cfg, request.RecordId, UserId, true).Any(d => d.Id == request.FileId))
        {
            throw ApiException.NotFound("Documento non trovato");
        }
        // Il record di origine è già stato verificato: il suo link non richiede un nuovo controllo di visibilità.
        HashSet<(int KordApp, int IdItem)> trusted = [(cfg.Origine, request.RecordId)];
        // The file becomes the message's main file, tagged with the record's module as its origin.
        return SendValidated(request.Messaggio, request.FileId, cfg.Origine, trusted);
    }

    private SendResult SendValidated(
        ComposeRequest request,
        int mainFileId,
        int mainFileOrigin,
        IReadOnlySet<(int KordApp, int IdItem)> trusted)
    {
        // With a null Allegati list, Count > 0 is false, so only the origin-attachments flag can
        // trigger the check.
        if ((request.Allegati?.Count > 0 || request.IncludiAllegatiOrigine)
            && !repo.AllowAttachmentsInMessages())
        {
            throw ApiException.Validation("allegati", "Gli allegati nei messaggi non sono abilitati");
        }

        // Links already on the source message are collected only when MessaggioOrigineId is
        // positive. For example, replying to message 7 that links (5, 120) lets that link skip the
        // visibility query.
        HashSet<(int KordApp, int IdItem)> sourceLinks =
            request.MessaggioOrigineId is > 0 and int src
                ? repo.SourceLinks(src, UserId)
                : [];
        // Links with non-positive ids are dropped, and duplicate pairs are checked once.
        foreach (MessaggioLinkRequest link in (request.Links ?? []).Where(x => x.KordApp > 0 && x.IdItem > 0)
                     .DistinctBy(x => (x.KordApp, x.IdItem)))
        {
            // The module gate applies to every link, including links from the source message and
            // trusted ones; only the visibility query can be skipped.
            RequireLinkModule(link.KordApp);
            // Se il link proviene dal messaggio origine, il mittente già ha accesso alla scheda.
            if (MessaggiPolicy.LinkNeedsVisibilityCheck((link.KordApp, link.IdItem), sourceLinks, trusted)
                && !repo.LinkItemVisible(link.KordApp, link.IdItem))
            {
                throw ApiException.Validation("links", "Valore non valido o riferimento inesistente");
            }
        }
        // A null or zero revision id skips this; any positive id requires the Documenti link
        // privilege.
        if (request.RevisioneDocumentoId is > 0)
        {
            RequireLinkModule(12); // Documenti
        }
        // mainFileId and mainFileOrigin stay 0 except when the call comes from InoltraDocumento.
        return new SendResult(repo.Send(UserId, request, current.HasMessaggiPers1(), mainFileId, mainFileOrigin));
    }

    [HttpGet("{id:int}/compose-seed")]
    public ReplySeed ComposeSeed(int id, [FromQuery] string mode)
    {
        RequireExecute();
        return repo.ComposeSeed(id, UserId, mode);
    }

    [HttpGet("{id:int}/allegati/{fileId:int}")]
    public IActionResult DownloadAttachment(int id, int fileId)
    {
        RequireExecute();
        MessaggioAllegatoFile f = repo.DownloadAttachment(id, fileId, UserId);
        // Sent as octet-stream under the stored file name, so the browser downloads the file
        // instead of rendering it.
        return File(f.Contenuto, "application/octet-stream", f.NomeFile);
    }

    [HttpGet("{id:int}/documento")]
    [HttpGet("{id:int}/documento/download")]
    public IActionResult DownloadDocument(int id)
    {
        RequireExecute();
        // The gate runs only when OnlyOffice info exists, and its returned warning is not used
        // here. Without info, the download still goes ahead.
        OnlyOfficeMainDocInfo? info = repo.MainDocumentOnlyOfficeInfo(id, UserId);
        if (info is not null)
        {
            ObsoleteDocumentGate(info);
        }
        MessaggioAllegatoFile f = repo.DownloadMainDocument(id, UserId);
        return File(f.Contenuto, "application/octet-stream", f.NomeFile);
    }

    [HttpGet("{id:int}/documento/onlyoffice")]
    public IActionResult DocumentoOnlyOffice(int id, [FromQuery] bool embedded = false)
    {
        RequireExecute();
        // The user is resolved once and reused for the config and the read log.
        Utente user = current.RequireUser();
        OnlyOfficeMainDocInfo? info = repo.MainDocumentOnlyOfficeInfo(id, user.Id);
        if (info is null)
        {
            return NotFound();
        }
        // The gate refuses an obsolete document to a user without the privilege; its warning is
        // what the avviso route returns.
        ObsoleteDocumentGate(info);
        object config = oo.BuildViewConfigForFile(info.IdDocFile, info.Ext, info.Title, info.Size, user, embedded);
        // Logged only after the gate and the config build, so a NotFound response records no read.
        readLog.Record(info.IdDocFile, info.IdOrigineDoc, user);
        return Ok(config);
    }

    /// <summary>
    /// Restituisce l'eventuale avviso da mostrare prima di aprire il documento principale del messaggio.
    /// </summary>
    [HttpGet("{id:int}/documento/avviso")]
    public IActionResult DocumentoAvviso(int id)
    {
        RequireExecute();
        OnlyOfficeMainDocInfo? info = repo.MainDocumentOnlyOfficeInfo(id, current.RequireUser().Id);
        if (info is null)
        {
            return NotFound();
        }
        // The value of avviso is exactly what the gate returns, which may be null.
        return Ok(new { avviso = ObsoleteDocumentGate(info) });
    }

    private string? ObsoleteDocumentGate(OnlyOfficeMainDocInfo info)
        => MessaggiPolicy.ObsoleteOpenWarning(info.Obsoleto, () => current.PersForKordApp(12).Pers2);

    [HttpPut("{id:int}/read")]
    public IActionResult SetRead(int id, [FromBody] SetReadRequest request)
    {
        RequireExecute();
        // The same call marks the message read or unread, depending on request.Read.
        repo.SetRead(id, UserId, request.Read);
        return NoContent();
    }

    [HttpDelete("{id:int}")]
    public IActionResult Delete(int id, [FromQuery] MessaggiBox box)
    {
        RequireExecute();
        repo.Delete(id, UserId, box);
        return NoContent();
    }

    [HttpPost("{id:int}/posts")]
    public IActionResult Post(int id, [FromBody] DiscussionePostRequest request)
    {
        RequireExecute();
        repo.Post(id, UserId, request.Testo);
        return NoContent();
    }

    [HttpPut("{id:int}/closed")]
    public IActionResult SetClosed(int id, [FromBody] SetClosedRequest request)
    {
        RequireExecute();
        // Passes the same Pers1 flag as Open and Send, together with the requested closed state.
        repo.SetClosed(id, UserId, request.Closed, current.HasMessaggiPers1());
        return NoContent();
    }

    [HttpPost("{id:int}/participants")]
    public IActionResult AddParticipants(int id, [FromBody] AddParticipantsRequest request)
    {
        RequireExecute();
        repo.AddParticipants(id, UserId, request.IdUtenti);
        return NoContent();
    }

    [HttpPost("{id:int}/poll/{pollId:int}")]
    public IActionResult Vote(int id, int pollId)
    {
        RequireExecute();
        repo.Vote(id, pollId, UserId);
        return NoContent();
    }

    /// <summary>
    /// Resolved again through RequireUser on every use, not cached in a field.
    /// </summary>
    private int UserId => current.RequireUser().Id;

    private void RequireExecute() => current.RequireMessaggi(Perm.Execute);

    private void RequireLinkModule(int kordApp)
    {
        // Both conditions must hold. A kordApp missing from the catalog, for example 99, gives 403
        // even if the user holds Execute on it.
        if (!LinkModuleCatalog.Any(x => x.KordApp == kordApp) || !current.PrivsForKordApp(kordApp).Execute)
        {
            throw ApiException.Forbidden("Permesso negato sul modulo da collegare");
        }
    }

    /// <summary>
    /// Body for SetClosed, carrying the requested closed state.
    /// </summary>
    public sealed record SetClosedRequest(bool Closed);
}

public sealed record MessaggiAccess(bool CanCreateDiscussion, bool AllowAttachments, bool ScopeBasedUserVisibility);
/// <summary>
/// Filled by repo.UnreadCounts and returned unchanged.
/// </summary>
public sealed record MessaggiUnreadCount(int Count, int OpenDiscussionCount);

/// <summary>
/// The same shape is read by UserOptions and returned by SaveUserOptions after saving.
/// </summary>
public sealed record MessaggiUserOptions(
    bool NotifyNewMessages,
    int MaxMessages,
    bool NotifyDiscussions,
    int MaxClosedDiscussions,
    int DiscussionDisplaySeconds);
