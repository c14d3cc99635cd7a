using System.Collections.Generic;

namespace Syrilio.Email
{
    /// <summary>Outcome of a send: a message, an optional warning, and the
    ///  number of recipients.</summary>
    public sealed record EmailSendResult(
        string Message,
        string? Warning,
        int Recipients);

    /// <summary>Metadata for an attachment: its ID, file name and size.</summary>
    public sealed record EmailAttachmentInfo(
        int Id,
        string? FileName,
        long Size);

    /// <summary>How this company will send: whether email is configured, the
    ///  sender display, whether company defaults are used, the signature, the
    ///  placeholders, notes, limits, and why sending is not configured.</summary>
    public sealed record EmailComposeInfo(
        bool Configured,
        string FromAddress,
        string FromName,
        bool UsesCompanyDefaults,
        string SignatureHtml,
        EmailPlaceholders Placeholders,
        IReadOnlyList<string> Notes,
        int MaxRecipients,
        long MaxAttachmentBytes,
        string? NotConfiguredReason);
}
