/*
 * Serves the api/email endpoints, each scoped by a kordApp query value. Access, compose, record
 * recipients, archive attachments and PDF preparation hand off to EmailService. Recipient search
 * calls RequireEmail, then queries EmailRepository with a visibility context and the caller's
 * execute rights for three apps. Send reads a multipart form with a JSON "payload" field and
 * uploaded files, checks both, and forwards them to EmailService.Send.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Email;

[ApiController]
[Route("api/email")]
public sealed class EmailController : ControllerBase
{
    /// <summary>
    /// 40 MiB (41,943,040 bytes) caps the whole request, the multipart body and each form value, so
    /// a large JSON payload is allowed too; the value still fits in an int for ValueLengthLimit.
    /// </summary>
    private const long MaxRequestBytes = 40L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly EmailService _email;
    private readonly EmailRepository _repo;
    private readonly CurrentUser _current;
    private readonly VisibilityContextFactory _visibility;

    public EmailController(EmailService email, EmailRepository repo, CurrentUser current, VisibilityContextFactory visibility)
    {
        _email = email;
        _repo = repo;
        _current = current;
        _visibility = visibility;
    }

    [HttpGet("access")]
    public EmailAccess Access([FromQuery] int kordApp) => new(_email.CanEmail(kordApp));

    [HttpGet("compose")]
    public Task<EmailComposeInfo> Compose([FromQuery] int kordApp) => _email.Compose(kordApp);

    [HttpGet("recipients")]
    public IReadOnlyList<EmailRecipientSuggestion> Recipients([FromQuery] int kordApp, [FromQuery] string? q)
    {
        _email.RequireEmail(kordApp);
        // A null query becomes an empty string, and the Execute flags for Clifor, Personale and
        // Privati go to Search along with the visibility context.
        return _repo.Search(q ?? "", _visibility.Create(), _current.PrivsForKordApp((int)KordApp.Clifor).Execute, _current.PrivsForKordApp((int)KordApp.Personale).Execute, _current.PrivsForKordApp((int)KordApp.Privati).Execute);
    }

    [HttpGet("record-recipients")]
    public IReadOnlyList<EmailRecipientSuggestion> RecordRecipients([FromQuery] int kordApp, [FromQuery] string module, [FromQuery] int id)
        => _email.RecordRecipients(kordApp, module, id);

    [HttpGet("archive-attachments")]
    public IReadOnlyList<EmailAttachmentInfo> ArchiveAttachments([FromQuery] int kordApp, [FromQuery] int[] ids)
        => _email.ArchiveAttachments(kordApp, (ids ?? Array.Empty<int>()).Where(id => id > 0).ToList());

    [HttpPost("pdf-prepare")]
    public async Task<IActionResult> PreparePdf([FromQuery] int kordApp, [FromBody] EmailRecordFile file, CancellationToken ct)
    {
        await _email.PreparePdf(kordApp, file, ct);
        return NoContent();
    }

    [HttpPost("send")]
    [RequestSizeLimit(MaxRequestBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxRequestBytes, ValueLengthLimit = (int)MaxRequestBytes)]
    public async Task<EmailSendResult> Send([FromQuery] int kordApp, CancellationToken ct)
    {
        // Access is checked before the form is read, so a denied caller's body is never buffered.
        _email.RequireEmail(kordApp);
        var form = await Request.ReadFormAsync(ct);
        EmailSendRequest request;
        try
        {
            // Web defaults match property names case-insensitively in camelCase; a literal JSON
            // null and malformed JSON both end in the same validation error.
            request = JsonSerializer.Deserialize<EmailSendRequest>(form["payload"].ToString(), Json)
                ?? throw ApiException.Validation("payload", "Richiesta di invio non valida");
        }
        catch (JsonException)
        {
            throw ApiException.Validation("payload", "Richiesta di invio non valida");
        }
        // The payload's own KordApp must equal the query value that RequireEmail checked.
        if (request.KordApp != kordApp) throw ApiException.Validation("payload", "Richiesta di invio non valida");
        var uploads = new List<EmailAttachment>();
        foreach (var file in form.Files)
        {
            // Each file's declared length is checked before its bytes are copied into memory.
            EmailRules.ValidateAttachmentSize(file.Length);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            // Path.GetFileName keeps only the final name segment the client sent; a blank content
            // type becomes null so the factory picks the type itself.
            uploads.Add(new(Path.GetFileName(file.FileName), buffer.ToArray(), string.IsNullOrWhiteSpace(file.ContentType) ? null : file.ContentType));
        }
        return await _email.Send(request, uploads, ct);
    }
}
