/*
 * Sends email for the current user and gathers its attachments. Each public entry point first
 * checks the email permission for the given app id. Send then loads the user's mail account and
 * identity and collects three kinds of attachment: uploaded files, archived document revisions,
 * and record documents, which can optionally be converted to PDF through the OnlyOffice converter.
 * It checks the total size, builds a MIME message and passes it to the MailKit transport.
 * PreparePdf and ArchiveAttachments run the same lookups without sending anything.
 */
using System.Data;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Data.SqlClient;
using MimeKit;
using MimeKit.Text;
using Dapper;
using Microsoft.Extensions.Configuration;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.OnlyOffice;
using Syrilio.Opzioni;

namespace Syrilio.Email;

public sealed class EmailService(
    CurrentUser current,
    MailConnectionTester accounts,
    EmailRepository repo,
    RecordDocumentsGate gate,
    DocumentiRepository documenti,
    DocArchivioRepository archivio,
    OnlyOfficeConverter converter,
    IConfiguration cfg)
{
    private readonly MailConnectionTester _accounts = accounts;
    private readonly EmailRepository _repo = repo;
    private readonly RecordDocumentsGate _gate = gate;
    private readonly DocumentiRepository _documenti = documenti;
    private readonly DocArchivioRepository _archivio = archivio;
    private readonly OnlyOfficeConverter _converter = converter;
    private readonly MailKitTransport _transport = new();

    /// <summary>
    /// Returns null when the account can send, otherwise an Italian message for the user. A missing
    /// SMTP host is reported before an invalid sender address, and the sender message depends on
    /// whether company defaults are in use.
    /// </summary>
    internal static string? NotConfiguredReason(MailAccount account)
    {
        if (string.IsNullOrWhiteSpace(account.Settings.SmtpHost)) return "Nessun server SMTP configurato: chiedere all'amministratore di configurare l'email.";
        if (EmailRules.TryAddress(account.Settings.FromAddress, out _)) return null;
        return account.UsesCompanyDefaults
            ? "Manca l'indirizzo mittente aziendale nella configurazione email."
            : "Manca l'indirizzo email dell'utente: chiedere all'amministratore di indicarlo nella configurazione email.";
    }

    public void RequireEmail(int kordApp)
    {
        if (!CanEmail(kordApp)) throw ApiException.Forbidden("Permesso negato: EMAIL");
    }

    /// <summary>
    /// Ids of zero or below are refused without consulting the user's permissions.
    /// </summary>
    public bool CanEmail(int kordApp) => kordApp > 0 && current.CanEmailForKordApp(kordApp);

    /// <summary>
    /// Configured is true exactly when NotConfiguredReason returned null. The limits are fixed
    /// here: 25 recipients and 26214400 bytes, which is 25 × 1024 × 1024.
    /// </summary>
    public async Task<EmailComposeInfo> Compose(int kordApp)
    {
        RequireEmail(kordApp);
        var user = current.RequireUser();
        var account = await _accounts.LoadAccount(user.Id);
        var identity = _repo.Identity(user.Id);
        var settings = account.Settings;
        var reason = NotConfiguredReason(account);
        return new(
            Configured: reason is null,
            FromAddress: settings.FromAddress,
            FromName: identity.UserName,
            UsesCompanyDefaults: account.UsesCompanyDefaults,
            SignatureHtml: identity.SignatureHtml,
            Placeholders: identity.Placeholders,
            Notes: settings.Notes,
            MaxRecipients: 25,
            MaxAttachmentBytes: 26214400L,
            NotConfiguredReason: reason);
    }

    public IReadOnlyList<EmailRecipientSuggestion> RecordRecipients(int kordApp, string module, int recordId)
    {
        RequireEmail(kordApp);
        // RequireRead checks read access to the record and returns the config whose Origine
        // selects which contacts are suggested.
        var config = _gate.RequireRead(module, recordId);
        return _repo.RecordRecipients(config.Origine, recordId);
    }

    public async Task<EmailSendResult> Send(EmailSendRequest request, IReadOnlyList<EmailAttachment> uploads, CancellationToken ct)
    {
        RequireEmail(request.KordApp);
        var user = current.RequireUser();
        var recipients = EmailRules.ValidateRecipients(request.To, request.Cc, request.Bcc);
        // This first check covers only the uploads, so an oversized request fails before the
        // account is loaded or any document is fetched or converted.
        EmailRules.ValidateAttachmentSize(uploads.Sum(f => (long)f.Bytes.Length));
        var account = await _accounts.LoadAccount(user.Id);
        var settings = account.Settings;
        var reason = NotConfiguredReason(account);
        if (reason is not null) throw ApiException.Validation("smtp", reason);
        // The result can be ignored because a null reason already required TryAddress on this same
        // address to succeed, so from is set.
        _ = EmailRules.TryAddress(settings.FromAddress, out var from);

        var files = new List<EmailAttachment>(uploads);
        // A duplicate revision id is attached only once. When ArchiveNames has an entry for the
        // id, AttachmentName builds the file name from that entry and the stored name.
        foreach (var id in request.ArchiveRevisionIds?.Distinct() ?? [])
        {
            var archived = ArchiveFile(id, user.Id);
            files.Add(request.ArchiveNames?.TryGetValue(id, out var name) == true
                ? archived with { FileName = EmailRules.AttachmentName(name, archived.FileName) }
                : archived);
        }
        // Record files are deduplicated on the module (ignoring case), record, file and PDF flag.
        // The same file can therefore be attached both as the original and as a PDF. Conversions
        // are awaited one after another.
        foreach (var file in request.RecordFiles?.DistinctBy(f => (f.Module.ToLowerInvariant(), f.RecordId, f.FileId, f.Pdf)) ?? [])
            files.Add(await RecordFile(file, user.Id, ct));

        // This second check counts the full set, including converted PDFs, whose size is known
        // only at this point.
        EmailRules.ValidateAttachmentSize(files.Sum(f => (long)f.Bytes.Length));
        var identity = _repo.Identity(user.Id);
        var message = EmailMessageFactory.Create(new(
            new(identity.UserName, from),
            EmailRules.ReplyTo(settings.ReplyTo),
            recipients,
            request.Subject?.Trim() ?? "",
            request.Html ?? "",
            files));

        var repliedTo = await _transport.Send(settings, message, ct);
        // Equals the number of entries ValidateRecipients returned. A value of 1 selects the
        // singular message.
        var count = recipients.Count;
        return new(count == 1 ? "Email inviata." : $"Email inviata a {count} destinatari.", repliedTo, count);
    }

    public async Task PreparePdf(int kordApp, EmailRecordFile file, CancellationToken ct)
    {
        RequireEmail(kordApp);
        var user = current.RequireUser();
        // Only a PDF request does any work here. The converted bytes are discarded, so the call
        // only proves that access and conversion succeed.
        if (file.Pdf) await RecordFile(file, user.Id, ct);
    }

    public IReadOnlyList<EmailAttachmentInfo> ArchiveAttachments(int kordApp, IReadOnlyList<int> revisionIds)
    {
        RequireEmail(kordApp);
        var user = current.RequireUser();
        return revisionIds.Distinct()
            .Select(id =>
            {
                var file = ArchiveFile(id, user.Id);
                return new EmailAttachmentInfo(id, file.FileName, file.Bytes.Length);
            })
            .ToList();
    }

    private EmailAttachment ArchiveFile(int idRevisione, int userId)
    {
        // Execute permission on the archive is required before every download. A null from the
        // repository becomes a validation error.
        current.RequireDocArchivio(Perm.Execute);
        var blob = _archivio.DownloadRevisioneFile(idRevisione, userId, current.IsDocArchivioAdmin(), current.CanSeeObsoleteDocs())
            ?? throw ApiException.Validation("documenti", "Un documento selezionato non è più disponibile o non si possiedono i permessi per leggerlo.");
        return new(blob.FileName, blob.Bytes);
    }

    private async Task<EmailAttachment> RecordFile(EmailRecordFile file, int userId, CancellationToken ct)
    {
        var config = _gate.RequireRead(file.Module, file.RecordId);
        var blob = _documenti.Download(config, file.RecordId, file.FileId)
            ?? throw ApiException.Validation("documenti", "Un documento selezionato non è più disponibile.");
        var ext = blob.Ext?.Trim() ?? "";
        // Falls back to "documento" plus the file id when there is no description, so file 42
        // becomes "documento42".
        var title = string.IsNullOrWhiteSpace(blob.Descrizione) ? $"documento{file.FileId}" : blob.Descrizione.Trim();
        // Returns the original file when no PDF was asked for or the extension cannot be
        // converted. A PDF request for an unconvertible type therefore sends the original.
        if (!file.Pdf || !OnlyOfficeConverter.IsConvertibleToPdf(ext))
            return new(WithExtension(title, ext), blob.Bytes);
        // The converter gets the extension without its dot and the first 16 hex characters of the
        // content's SHA-1 hash. A null result turns into a validation error that tells the user to
        // send the original instead.
        var pdf = await _converter.ConvertStoredFileAsync(
                OnlyOfficeSettings.Load(cfg),
                file.FileId,
                ext.TrimStart('.'),
                "pdf",
                WithExtension(title, ext),
                Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(blob.Bytes))[..16],
                userId,
                ct)
            ?? throw ApiException.Validation("documenti", $"Conversione in PDF non riuscita per \"{title}\": il servizio di conversione non è disponibile. Usare \"Invia E-mail\" per inviare il file originale.");
        return new(WithExtension(title, ".pdf"), pdf);
    }

    /// <summary>
    /// Appends the extension unless the name already ends with it, ignoring case. For example,
    /// ("Offerta", "docx") gives "Offerta.docx", ("Offerta.PDF", ".pdf") is returned unchanged, and
    /// an empty extension leaves the name as it is.
    /// </summary>
    internal static string WithExtension(string name, string ext)
    {
        var normalized = ext.Trim();
        if (normalized.Length == 0) return name;
        if (!normalized.StartsWith('.')) normalized = "." + normalized;
        return name.EndsWith(normalized, StringComparison.OrdinalIgnoreCase) ? name : name + normalized;
    }
}
