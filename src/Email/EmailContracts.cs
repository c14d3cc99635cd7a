/*
 * Immutable records that describe an outgoing email and the stored record files it can attach.
 */
namespace Syrilio.Email;
public sealed record EmailRecordFile(string Module, int RecordId, int FileId, bool Pdf = false);
/// <summary>
/// The three trailing attachment and archive parameters are nullable and default to null rather
/// than empty collections.
/// </summary>
public sealed record EmailSendRequest(int KordApp, IReadOnlyList<EmailAddressInput> To, IReadOnlyList<EmailAddressInput> Cc, IReadOnlyList<EmailAddressInput> Bcc, string Subject, string Html, IReadOnlyList<EmailRecordFile>? RecordFiles = null, IReadOnlyList<int>? ArchiveRevisionIds = null, IReadOnlyDictionary<int, string>? ArchiveNames = null);
