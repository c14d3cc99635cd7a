/*
 * Reads one user's IMAP inbox and turns the result into headers, full messages or attachment
 * files. Each reading method runs its work inside Transport.WithImap and stores the result in a
 * local variable that it returns once the callback finishes. List, Newer and Messages open the
 * inbox read-only. Newer returns null, and Messages throws MessageGone, when the folder's
 * UidValidity differs from the one the caller passes, so UIDs from an old listing are not used
 * against a renumbered folder. PostaMime then extracts attachments from a downloaded message and
 * makes their names safe to use.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Syrilio.Common;
using Syrilio.Email;
using Syrilio.Opzioni;

namespace Syrilio.PostaInArrivo;

/// <summary>
/// Lettura IMAP della posta in arrivo: una connessione effimera per
/// richiesta, il transport comune, i messaggi solo quando richiesti.
/// </summary>
public class PostaImap
{
    // Allegati: solo nomi (niente download), data interna.
    private const MessageSummaryItems HeaderItems =
        MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate
        | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure;

    /// <summary>
    /// Static, so every PostaImap instance and call shares this one transport.
    /// </summary>
    private static readonly Syrilio.Email.MailKitTransport Transport = new(TimeSpan.FromSeconds(30));

    /// <summary>Elenco paginato della posta in arrivo, con ricerca.</summary>
    internal virtual async Task<PostaPagina> List(
        UserMailConnectionSettings s, int skip, int take, string? query, CancellationToken ct)
    {
        PostaPagina? page = null;
        await Transport.WithImap(s, async (imap, token) =>
        {
            IMailFolder inbox = await OpenInbox(imap, token);
            // With a blank query every message matches; otherwise a message matches when its
            // sender or its subject contains the trimmed text.
            SearchQuery criteria = string.IsNullOrWhiteSpace(query)
                ? SearchQuery.All
                : SearchQuery.FromContains(query.Trim()).Or(SearchQuery.SubjectContains(query.Trim()));
            IList<UniqueId> found = await inbox.SearchAsync(criteria, token);
            // Ascending UID order, so the oldest message comes first before PostaRules.Page cuts
            // out the skip/take window.
            List<uint> order = found.Select(u => u.Id).OrderBy(u => u).ToList();
            IReadOnlyList<uint> pick = PostaRules.Page(order, skip, take);
            uint uidValidity = inbox.UidValidity;
            // Total counts every match, not just the page, so the caller can size its pagination.
            int total = order.Count;
            page = new PostaPagina(uidValidity, total, await Headers(inbox, pick, token));
        }, ct);
        return page!;
    }

    /// <summary>
    /// Messaggi sopra <paramref name="afterUid"/> in ordine crescente, o null se
    /// <paramref name="uidValidity"/> non è più quella attuale.
    /// </summary>
    internal virtual async Task<IReadOnlyList<PostaHeader>?> Newer(
        UserMailConnectionSettings s, uint uidValidity, uint afterUid, CancellationToken ct)
    {
        IReadOnlyList<PostaHeader>? result = null;
        await Transport.WithImap(s, async (imap, token) =>
        {
            IMailFolder inbox = await OpenInbox(imap, token);
            // A changed UidValidity means the old UIDs no longer identify the same messages, so
            // the method returns and result stays null.
            if (inbox.UidValidity != uidValidity)
            {
                return;
            }
            // Under IMAP range rules, "afterUid+1:*" can still return the highest existing UID
            // when nothing newer exists, which is why the UIDs go through PostaRules.Newer with
            // afterUid.
            UniqueIdRange range = new(new UniqueId(afterUid + 1), UniqueId.MaxValue);
            IList<UniqueId> found = await inbox.SearchAsync(SearchQuery.Uids(range), token);
            List<uint> uids = found.Select(u => u.Id).ToList();
            result = await Headers(inbox, PostaRules.Newer(uids, afterUid), token);
        }, ct);
        return result;
    }

    /// <summary>Conteggio dei messaggi non letti nella posta in arrivo.</summary>
    internal virtual async Task<int> Unread(UserMailConnectionSettings s, CancellationToken ct)
    {
        int unread = 0;
        await Transport.WithImap(s, async (imap, token) =>
        {
            await imap.Inbox.StatusAsync(StatusItems.Unread, token);
            // Clamped so a negative unread value becomes 0.
            unread = Math.Max(0, imap.Inbox.Unread);
        }, ct);
        return unread;
    }

    /// <summary>Scarica i messaggi completi con la loro chiave.</summary>
    internal virtual async Task<IReadOnlyList<PostaMessaggio>> Messages(
        UserMailConnectionSettings s, uint uidValidity, IReadOnlyList<uint> uids, CancellationToken ct)
    {
        List<PostaMessaggio> result = new(uids.Count);
        await Transport.WithImap(s, async (imap, token) =>
        {
            IMailFolder inbox = await OpenInbox(imap, token);
            // Unlike Newer, an outdated UidValidity is an error here, because the caller asked for
            // specific messages.
            if (inbox.UidValidity != uidValidity)
            {
                throw MessageGone();
            }
            List<UniqueId> ids = uids.Select(u => new UniqueId(uidValidity, u)).ToList();
            IList<IMessageSummary> summaries = await inbox.FetchAsync(
                ids, MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId, token);
            // Only the internal date is fetched first; it also works as a check that every
            // requested UID still exists before any full download starts.
            Dictionary<uint, DateTimeOffset?> dates = summaries.ToDictionary(m => m.UniqueId.Id, m => m.InternalDate);
            foreach (UniqueId id in ids)
            {
                if (!dates.TryGetValue(id.Id, out DateTimeOffset? internalDate))
                {
                    // One missing UID fails the whole call, so the caller gets either every
                    // requested message or none.
                    throw MessageGone();
                }
                MimeMessage message = await inbox.GetMessageAsync(id, token);
                // Prefers the server's arrival date and falls back to the Date header. The same
                // local time feeds both Ricevuta and the message key.
                DateTime ricevuta = (internalDate ?? message.Date).LocalDateTime;
                using MemoryStream raw = new();
                await message.WriteToAsync(raw, token);
                result.Add(new PostaMessaggio(
                    id.Id, message, PostaRules.MessageKey(message.MessageId, message.Subject, ricevuta), ricevuta, raw.ToArray()));
            }
        }, ct);
        return result;
    }
    /// <summary>
    /// Shared by both failure paths in Messages as a not-found error that asks the user to refresh
    /// the list.
    /// </summary>
    internal static ApiException MessageGone() => ApiException.NotFound(
        "La mail non è più nella posta in arrivo: aggiorna l'elenco.");
    private static async Task<IMailFolder> OpenInbox(ImapClient imap, CancellationToken ct)
    {
        // Read-only access means that fetching full messages does not set the \Seen flag on the
        // server.
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly, ct);
        return imap.Inbox;
    }

    private static async Task<IReadOnlyList<PostaHeader>> Headers(
        IMailFolder inbox, IReadOnlyList<uint> uids, CancellationToken ct)
    {
        // Returns early so that no fetch is sent for an empty UID list.
        if (uids.Count == 0)
        {
            return [];
        }
        List<UniqueId> ids = uids.Select(u => new UniqueId(inbox.UidValidity, u)).ToList();
        IList<IMessageSummary> summaries = await inbox.FetchAsync(ids, HeaderItems, ct);
        Dictionary<uint, IMessageSummary> byUid = summaries.ToDictionary(m => m.UniqueId.Id);
        List<PostaHeader> result = new(uids.Count);
        foreach (uint uid in uids) // ordine già determinato dal chiamante
        {
            if (!byUid.TryGetValue(uid, out IMessageSummary? m))
            {
                // A UID that the server does not return is skipped silently, so the result can be
                // shorter than the input.
                continue;
            }
            Envelope? envelope = m.Envelope;
            MailboxAddress? from = envelope?.From.Mailboxes.FirstOrDefault();
            // Arrival date falls back to the envelope date, then to DateTimeOffset.MinValue; the
            // displayed date prefers the envelope date.
            DateTimeOffset ricevuta = m.InternalDate
                ?? envelope?.Date
                ?? DateTimeOffset.MinValue;
            result.Add(new PostaHeader(
                uid,
                envelope?.Date ?? ricevuta,
                string.IsNullOrWhiteSpace(from?.Name) ? from?.Address ?? "" : from.Name,
                from?.Address ?? "",
                envelope?.Subject ?? "",
                m.Flags is { } flags && flags.HasFlag(MessageFlags.Seen),
                m.Attachments.Any(),
                PostaRules.MessageKey(envelope?.MessageId, envelope?.Subject, ricevuta.LocalDateTime)));
        }
        return result;
    }
}

/// <summary>Estrazione degli allegati da un messaggio scaricato.</summary>
public static class PostaMime
{
    /// <summary>Un allegato: nome e contenuto.</summary>
    public sealed record File(string Nome, byte[] Bytes);

    /// <summary>Allegati di un messaggio (messaggi inoltrati inclusi).</summary>
    public static IReadOnlyList<File> Attachments(MimeMessage message)
    {
        List<File> result = [];
        // MessagePart and MimePart are handled, and any other entity kind is skipped by the
        // default case.
        foreach (MimeEntity attachment in message.Attachments)
        {
            using MemoryStream bytes = new();
            string? name;
            switch (attachment)
            {
                case MessagePart part:
                    part.Message?.WriteTo(bytes);
                    name = part.ContentDisposition?.FileName ?? part.ContentType.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // An unnamed forwarded message is named after its subject, for example
                        // "Fattura.eml", or "messaggio.eml" when there is no subject.
                        name = (string.IsNullOrWhiteSpace(part.Message?.Subject) ? "messaggio" : part.Message.Subject) + ".eml";
                    }
                    break;
                case MimePart file:
                    file.Content?.DecodeTo(bytes);
                    name = file.FileName;
                    break;
                default:
                    continue;
            }
            result.Add(new File(SafeName(name), bytes.ToArray()));
        }
        return result;
    }

    /// <summary>Solo il nome del file, senza percorsi né caratteri proibiti.</summary>
    public static string SafeName(string? name)
    {
        string clean = name ?? "";
        // Keeps only what follows the last slash or backslash, so "C:\\temp\\a:b.pdf" becomes
        // "a:b.pdf", and ':' then becomes "_" to give "a_b.pdf".
        clean = clean[(clean.LastIndexOfAny(['/', '\\']) + 1)..];
        // The explicit characters are added because GetInvalidFileNameChars depends on the
        // platform and omits them on Unix.
        foreach (char c in Path.GetInvalidFileNameChars().Concat<char>(['<', '>', ':', '"', '|', '?', '*']))
        {
            clean = clean.Replace(c, '_');
        }
        return clean.Trim();
    }
}
