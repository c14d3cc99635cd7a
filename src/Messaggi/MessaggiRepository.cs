/*
 * All messaging SQL. A message is a MSG_MESSAGGI row (the sender in ID_UTENTE) with one
 * MSG_DESTINATARI row per recipient (ELIMINATO, NOTIFICATO, LETTO, APERTO flags), its linked
 * records in MSG_LINK (ID_MESSAGIO, KORD_APP, ID_ITEM; kord 12 holds a revision id), its files in
 * MSG_ATTACHMENTS over DOC_FILES, and for discussions the posts and the poll. The main document is
 * ID_FILE_DOC of origin ID_ORIGINE_DOC: a DOC_FILES id for origin 0 (documents archive), else a
 * DOC_ALTRI_FILE id of that origin. Only the sender and the recipients reach a message.
 */
using System.Data;
using Dapper;
using Syrilio.Auth;
using Syrilio.Collegamenti;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Preferiti;
using Syrilio.Upgrade;

namespace Syrilio.Messaggi;

/// <summary>
/// Each public method opens its own connection from the factory. Send, Post, AddParticipants, Vote
/// and SaveUserOptions open it and do their reads and writes in one transaction; the other writes
/// run as single statements. Reading or changing one message goes through Head, which finds nothing
/// unless the user is the sender or a recipient, so outsiders get the same not-found error as for a
/// missing message.
/// </summary>
public class MessaggiRepository
{
    /// <summary>
    /// The not-found text shared by the head checks and the flag updates.
    /// </summary>
    private const string NotFound = "Messaggio non trovato";

    private readonly IDbConnectionFactory _db;
    private readonly CurrentUser _current;
    private readonly RecordOpenGate _open;
    private readonly CollegamentiRepository _collegamenti;
    private readonly DocumentiAccess _documenti;
    private readonly WebUserPresence _presence;
    private readonly IRtfToHtmlConverter _rtf;
    /// <summary>
    /// Null until HasTestoHtml first asks the database, then kept for the life of this instance.
    /// </summary>
    private bool? _hasTestoHtml;

    public MessaggiRepository(IDbConnectionFactory db, CurrentUser current, RecordOpenGate open,
        CollegamentiRepository collegamenti, DocumentiAccess documenti, WebUserPresence presence,
        IRtfToHtmlConverter rtf)
    {
        _db = db;
        _current = current;
        _open = open;
        _collegamenti = collegamenti;
        _documenti = documenti;
        _presence = presence;
        _rtf = rtf;
    }

    // ---------------- Settings ----------------

    /// <summary>TAB_PARAMETRI_1.ALLOW_ATTACHMENTS_IN_MESSAGES = 'Y'.</summary>
    public virtual bool AllowAttachmentsInMessages()
    {
        using var conn = _db.Create();
        // The flag is trimmed and compared without case, so " y " enables attachments; a missing
        // row or a null value gives false.
        return string.Equals(conn.ExecuteScalar<string>("SELECT TOP 1 ALLOW_ATTACHMENTS_IN_MESSAGES FROM TAB_PARAMETRI_1")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }

    public virtual bool ScopeBasedUserVisibilityEnabled()
    {
        using var conn = _db.Create();
        return ScopeBased(conn, null);
    }

    /// <summary>
    /// Read on each call, not cached; "Y" after trimming, in any case, turns scope-based visibility
    /// on.
    /// </summary>
    private static bool ScopeBased(IDbConnection conn, IDbTransaction? tx)
        => string.Equals(conn.ExecuteScalar<string>(VisibilityContext.ScopeFlagSql, transaction: tx)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether MSG_MESSAGGI.TESTO_HTML exists (it is added by the database upgrade).</summary>
    private bool HasTestoHtml(IDbConnection conn, IDbTransaction? tx)
        => _hasTestoHtml ??= conn.ExecuteScalar<int?>("SELECT COL_LENGTH('MSG_MESSAGGI', 'TESTO_HTML')", transaction: tx) is not null;

    // ---------------- Lists ----------------

    private const string RowSql = """
        SELECT M.ID_MESSAGGIO AS IdMessaggio, M.ID_UTENTE AS IdMittente, ISNULL(U.DESCR_UTENTE, '') AS Mittente,
               ISNULL(M.OGGETTO, '') AS Oggetto, M.DATA_MESSAGGIO AS DataMessaggio,
               ISNULL(STUFF((SELECT '; ' + RU.DESCR_UTENTE FROM MSG_DESTINATARI RD
                             JOIN NGT_UTENTI RU ON RU.ID_UTENTE = RD.ID_UTENTE
                             WHERE RD.ID_MESSAGGIO = M.ID_MESSAGGIO ORDER BY RU.DESCR_UTENTE
                             FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS Destinatari,
               CAST(CASE WHEN D.ID_UTENTE IS NULL OR D.LETTO = 'Y' THEN 1 ELSE 0 END AS bit) AS Letto,
               CAST(CASE WHEN D.APERTO = 'Y' THEN 1 ELSE 0 END AS bit) AS Aperto,
               ISNULL(M.ID_FILE_DOC, 0) AS IdFileDoc, ISNULL(M.ID_ORIGINE_DOC, 0) AS IdOrigineDoc,
               CAST(CASE WHEN M.RICHIEDI_CONFERMA = 'Y' THEN 1 ELSE 0 END AS bit) AS RichiediConferma,
               CAST(CASE WHEN M.IS_CLOSED = 'Y' THEN 1 ELSE 0 END AS bit) AS DiscussioneChiusa,
               (SELECT COUNT(1) FROM MSG_DESTINATARI X WHERE X.ID_MESSAGGIO = M.ID_MESSAGGIO) AS Recipients,
               (SELECT COUNT(1) FROM MSG_DESTINATARI X WHERE X.ID_MESSAGGIO = M.ID_MESSAGGIO AND X.APERTO = 'Y') AS Opened
        FROM MSG_MESSAGGI M
        LEFT JOIN MSG_DESTINATARI D ON D.ID_MESSAGGIO = M.ID_MESSAGGIO AND D.ID_UTENTE = @userId
        LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = M.ID_UTENTE
        """;

    private static List<MessaggioRow> Rows(IDbConnection conn, string where, object param, int take = int.MaxValue)
        => conn.Query<RowData>($"{RowSql} WHERE {where} ORDER BY M.DATA_MESSAGGIO DESC, M.ID_MESSAGGIO DESC", param)
            .Take(take).Select(r => r.ToRow()).ToList();

    /// <summary>The box, newest first; closed discussions are capped by the user's MaxClosedDiscussions.</summary>
    public virtual List<MessaggioRow> List(int userId, MessaggiBox box)
    {
        using var conn = _db.Create();
        // Only the closed-discussion box is capped, by the user's option (20 when no options row
        // exists); the other boxes come back whole.
        var take = box == MessaggiBox.DiscussioniChiuse ? ReadOptions(conn, userId).MaxClosedDiscussions : int.MaxValue;
        return Rows(conn, MessaggiRules.BoxWhere(box), new { userId }, take);
    }

    /// <summary>Unread received messages, and open discussions with unread activity.</summary>
    public virtual MessaggiUnreadCount UnreadCounts(int userId)
    {
        using var conn = _db.Create();
        // Counts the user's undeleted, unread copies: ordinary messages in the first sum,
        // discussions still open in the second, so an unread closed discussion counts in neither;
        // ISNULL turns the sum over no rows into 0.
        var r = conn.QueryFirst<(int Count, int Discussions)>("""
            SELECT ISNULL(SUM(CASE WHEN ISNULL(M.IS_DISCUSSION, 'N') <> 'Y' THEN 1 ELSE 0 END), 0),
                   ISNULL(SUM(CASE WHEN M.IS_DISCUSSION = 'Y' AND ISNULL(M.IS_CLOSED, 'N') <> 'Y' THEN 1 ELSE 0 END), 0)
            FROM MSG_DESTINATARI D JOIN MSG_MESSAGGI M ON M.ID_MESSAGGIO = D.ID_MESSAGGIO
            WHERE D.ID_UTENTE = @userId AND D.ELIMINATO = 'N' AND D.LETTO = 'N'
            """, new { userId });
        return new MessaggiUnreadCount(r.Count, r.Discussions);
    }

    // ---------------- Recipients ----------------

    private const string UserSql = """
        SELECT NU.ID_UTENTE AS IdUtente, ISNULL(NU.COD_UTENTE, '') AS CodUtente, ISNULL(NU.DESCR_UTENTE, '') AS DescrUtente,
               ISNULL(NR.DESCR_REPARTO, '') AS Reparto, ISNULL(PC.DESCRIPTION, '') AS Azienda,
               CASE WHEN @scope = 1 THEN ISNULL(dbo.sf_GetAmbitiList(NU.ID_UTENTE), '') ELSE '' END AS Ambiti
        """;

    /// <summary>
    /// Left joins keep users without a department or company; UserSql turns their missing columns
    /// into empty strings.
    /// </summary>
    private const string UserJoins = """
        LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
        LEFT JOIN PRO_CUSTOMERS PC ON PC.PROF_ID = NU.PROF_ID
        """;

    /// <summary>
    /// Active users other than the caller; with scope-based visibility, only users of the scopes
    /// the caller may view.
    /// </summary>
    public virtual List<MessaggioDestinatario> EligibleRecipients(int userId)
    {
        using var conn = _db.Create();
        return Eligible(conn, null, userId);
    }

    /// <summary>
    /// Without scope-based visibility every active user but the caller qualifies. With it, a user
    /// qualifies when they hold any role in a scope where the caller has VISUALIZZA = 'Y', and the
    /// candidate's own role needs no VISUALIZZA. Each result also says whether the user is online
    /// now.
    /// </summary>
    private List<MessaggioDestinatario> Eligible(IDbConnection conn, IDbTransaction? tx, int userId)
    {
        var scope = ScopeBased(conn, tx) ? 1 : 0;
        var online = _presence.OnlineUserIds();
        return conn.Query<UserData>($"""
            {UserSql}
            FROM NGT_UTENTI NU
            {UserJoins}
            WHERE NU.ATTIVO = 'Y' AND NU.ID_UTENTE <> @userId
              AND (@scope = 0 OR NU.ID_UTENTE IN (
                  SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER
                  WHERE ER.ID_AMBITO IN (SELECT ERA.ID_AMBITO FROM EVA_RUOLI_AMBITO ERA
                                         WHERE ERA.ID_UTENTE = @userId AND ERA.VISUALIZZA = 'Y')))
            ORDER BY NU.DESCR_UTENTE
            """, new { userId, scope }, tx).Select(u => u.ToDestinatario(false, online)).ToList();
    }

    // ---------------- User options ----------------

    public virtual MessaggiUserOptions UserOptions(int userId)
    {
        using var conn = _db.Create();
        return ReadOptions(conn, userId);
    }

    /// <summary>
    /// DIS_PARAMETRI_UTENTE; a user without a row gets the defaults the options row is created with.
    /// </summary>
    private static MessaggiUserOptions ReadOptions(IDbConnection conn, int userId, IDbTransaction? tx = null)
    {
        // A missing row, or each missing column, falls back on its own default: notifications on,
        // 10 messages, 20 closed discussions, 5 seconds of display.
        var r = conn.QueryFirstOrDefault<OptionsData>("""
            SELECT NOTIFY_MESSAGES, MAX_MESSAGES, NOTIFY_DISCUSSION, MAX_CLOSED_DISCUSSION, DISCUSSION_DISPLAY_TIME
            FROM DIS_PARAMETRI_UTENTE WHERE ID_UTENTE = @userId
            """, new { userId }, tx);
        return new MessaggiUserOptions(
            (r?.NOTIFY_MESSAGES ?? "Y") == "Y",
            r?.MAX_MESSAGES ?? 10,
            (r?.NOTIFY_DISCUSSION ?? "Y") == "Y",
            r?.MAX_CLOSED_DISCUSSION ?? 20,
            r?.DISCUSSION_DISPLAY_TIME ?? 5);
    }

    public virtual MessaggiUserOptions SaveUserOptions(int userId, MessaggiUserOptions o)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var p = new
        {
            userId,
            notify = o.NotifyNewMessages ? "Y" : "N",
            o.MaxMessages,
            discussions = o.NotifyDiscussions ? "Y" : "N",
            o.MaxClosedDiscussions,
            o.DiscussionDisplaySeconds,
        };
        // Updates the existing row and inserts one only when no row was updated, both inside the
        // transaction.
        if (conn.Execute("""
                UPDATE DIS_PARAMETRI_UTENTE SET NOTIFY_MESSAGES = @notify, MAX_MESSAGES = @MaxMessages,
                       NOTIFY_DISCUSSION = @discussions, MAX_CLOSED_DISCUSSION = @MaxClosedDiscussions,
                       DISCUSSION_DISPLAY_TIME = @DiscussionDisplaySeconds
                WHERE ID_UTENTE = @userId
                """, p, tx) == 0)
        {
            conn.Execute("""
                INSERT INTO DIS_PARAMETRI_UTENTE (ID_UTENTE, NOTIFY_MESSAGES, MAX_MESSAGES, NOTIFY_DISCUSSION,
                                                  MAX_CLOSED_DISCUSSION, DISCUSSION_DISPLAY_TIME)
                VALUES (@userId, @notify, @MaxMessages, @discussions, @MaxClosedDiscussions, @DiscussionDisplaySeconds)
                """, p, tx);
        }
        // Rereading before the commit returns the options as ReadOptions sees the stored row.
        var saved = ReadOptions(conn, userId, tx);
        tx.Commit();
        return saved;
    }

    // ---------------- Notifications ----------------

    /// <summary>The user's not yet notified messages and discussions, as the options allow.</summary>
    public virtual MessaggiNotificationFeed Notifications(int userId)
    {
        using var conn = _db.Create();
        var options = ReadOptions(conn, userId);
        // Requiring ELIMINATO and NOTIFICATO on the user's recipient row keeps out messages the
        // user only sent, whose joined columns are null.
        const string pending = "D.ELIMINATO = 'N' AND D.NOTIFICATO = 'N' AND ";
        // Both lists are read in full, newest first; whether they are shown and how many is left
        // to MessaggiRules.Feed with the user's options.
        return MessaggiRules.Feed(options.NotifyNewMessages, options.MaxMessages, options.NotifyDiscussions,
            options.DiscussionDisplaySeconds,
            Rows(conn, pending + "ISNULL(M.IS_DISCUSSION, 'N') <> 'Y'", new { userId }),
            Rows(conn, pending + "M.IS_DISCUSSION = 'Y' AND ISNULL(M.IS_CLOSED, 'N') <> 'Y'", new { userId }));
    }

    public virtual void AcknowledgeNotifications(int userId, MessaggiNotificationAckRequest request)
    {
        // A null list counts as empty and duplicates are dropped; with nothing left, no connection
        // is opened.
        var ids = (request.IdMessaggi ?? []).Distinct().ToList();
        if (ids.Count == 0) return;
        using var conn = _db.Create();
        // Only the caller's recipient rows change, so ids of messages the user did not receive
        // update nothing.
        conn.Execute("UPDATE MSG_DESTINATARI SET NOTIFICATO = 'Y' WHERE ID_UTENTE = @userId AND ID_MESSAGGIO IN @ids",
            new { userId, ids });
    }

    // ---------------- Linked records ----------------

    public virtual List<MessaggioLinkItem> LinkItems(int kordApp, string? q, int take)
    {
        var spec = MessaggiRules.LinkSpec(kordApp);
        // A module without a link spec offers no records.
        if (spec is null) return [];
        using var conn = _db.Create();
        // A blank search becomes null and take goes to the SQL; visibility is filtered afterwards,
        // so fewer than take items can come back.
        return conn.Query<MessaggioLinkItem>(MessaggiRules.LinkItemsSql(spec),
                new { take, q = string.IsNullOrWhiteSpace(q) ? null : q.Trim() })
            .Where(i => LinkItemVisible(kordApp, i.Id))
            .ToList();
    }

    /// <summary>The record, or null when it is gone or the user may not open it.</summary>
    public virtual MessaggioLinkItem? LinkItem(int kordApp, int id)
    {
        using var conn = _db.Create();
        var descr = ItemDesc(conn, kordApp, id);
        // A record that no longer exists and one the user may not open both give null.
        return descr is not null && LinkItemVisible(kordApp, id) ? new MessaggioLinkItem(id, descr) : null;
    }

    /// <summary>The record's description, null when the record is gone.</summary>
    private static string? ItemDesc(IDbConnection conn, int kordApp, int id)
    {
        var spec = MessaggiRules.LinkSpec(kordApp);
        if (spec is null) return null;
        // DescSql returns the spec's parts as columns P0, P1 and so on; they are read in that
        // order and handed to PreferitiRules.PrepareFavItem.
        var row = conn.QueryFirstOrDefault(PreferitiRules.DescSql(spec), new { id });
        if (row is null) return null;
        var dict = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        return PreferitiRules.PrepareFavItem(Enumerable.Range(0, spec.Parts.Count).Select(i => Cols.Str(dict, $"P{i}")).ToArray());
    }

    /// <summary>
    /// Whether the current user may open the record: a revision through its document's read rule,
    /// other records through the module's open gate or, for the rest, the links gate.
    /// </summary>
    public virtual bool LinkItemVisible(int kordApp, int idItem)
    {
        // Ids of zero or below are never visible, and no query runs for them.
        if (idItem <= 0) return false;
        using var conn = _db.Create();
        if (kordApp == MessaggiRules.KordDocumenti)
        {
            // A kord 12 item is a revision: it is visible when the revision exists and the user
            // may read its document.
            return conn.ExecuteScalar<int?>("SELECT ID_DOCUMENTO FROM DOC_REVISIONI WHERE ID_REVISIONE = @idItem",
                    new { idItem }) is { } idDoc
                && _documenti.CanRead(idDoc);
        }
        // A record that no longer exists is not visible, whichever gate would otherwise apply.
        if (ItemDesc(conn, kordApp, idItem) is null) return false;
        // Modules covered by RecordOpenRule go through the record open gate; the rest go through
        // the links gate with the current user's id.
        return RecordOpenRule.Applies(kordApp)
            ? _open.CanOpen(kordApp, idItem)
            : _collegamenti.CanOpen(kordApp, idItem, _current.RequireUser().Id);
    }

    /// <summary>The links of a message the user takes part in; empty otherwise.</summary>
    public virtual HashSet<(int KordApp, int IdItem)> SourceLinks(int idMessaggio, int userId)
    {
        using var conn = _db.Create();
        // A user outside the message gets an empty set, the same as for a message without links.
        if (Head(conn, null, idMessaggio, userId) is null) return [];
        return conn.Query<(int, int)>("SELECT KORD_APP, ID_ITEM FROM MSG_LINK WHERE ID_MESSAGIO = @idMessaggio",
            new { idMessaggio }).ToHashSet();
    }

    // ---------------- Reading one message ----------------

    /// <summary>The message head when the user is its sender or one of its recipients.</summary>
    private static HeadData? Head(IDbConnection conn, IDbTransaction? tx, int idMessaggio, int userId)
        => conn.QueryFirstOrDefault<HeadData>("""
            SELECT M.ID_MESSAGGIO, M.ID_UTENTE, M.OGGETTO, M.DATA_MESSAGGIO, M.RICHIEDI_CONFERMA, M.IS_DISCUSSION,
                   M.IS_CLOSED, ISNULL(M.ID_FILE_DOC, 0) AS ID_FILE_DOC, ISNULL(M.ID_ORIGINE_DOC, 0) AS ID_ORIGINE_DOC,
                   U.DESCR_UTENTE
            FROM MSG_MESSAGGI M
            LEFT JOIN MSG_DESTINATARI D ON D.ID_MESSAGGIO = M.ID_MESSAGGIO AND D.ID_UTENTE = @userId
            LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = M.ID_UTENTE
            WHERE M.ID_MESSAGGIO = @idMessaggio AND (M.ID_UTENTE = @userId OR D.ID_UTENTE IS NOT NULL)
            """, new { idMessaggio, userId }, tx);

    /// <summary>
    /// Outsiders and missing messages both end in the same not-found error.
    /// </summary>
    private static HeadData RequireHead(IDbConnection conn, IDbTransaction? tx, int idMessaggio, int userId)
        => Head(conn, tx, idMessaggio, userId) ?? throw ApiException.NotFound(NotFound);

    /// <summary>Opens the message: the user's copy becomes opened and read.</summary>
    public virtual MessaggioDetail Open(int id, int userId, bool pers1)
    {
        using var conn = _db.Create();
        // Checked first so the flags are only set on a message the user may reach; a sender
        // without a recipient row has nothing updated.
        RequireHead(conn, null, id, userId);
        conn.Execute("UPDATE MSG_DESTINATARI SET APERTO = 'Y', LETTO = 'Y' WHERE ID_MESSAGGIO = @id AND ID_UTENTE = @userId",
            new { id, userId });
        // The detail is read after the update, so it shows the user's copy as opened.
        return Detail(conn, id, userId, pers1);
    }

    /// <summary>The message as Open shows it, leaving its flags as they are.</summary>
    public virtual MessaggioDetail Preview(int id, int userId, bool pers1)
    {
        using var conn = _db.Create();
        return Detail(conn, id, userId, pers1);
    }

    private MessaggioDetail Detail(IDbConnection conn, int id, int userId, bool pers1)
    {
        // Detail repeats the participant check, since Preview reaches it without one.
        var h = RequireHead(conn, null, id, userId);
        var (html, text) = Body(conn, id);
        var online = _presence.OnlineUserIds();
        var scope = ScopeBased(conn, null) ? 1 : 0;
        // The recipients, each with whether they have opened the message; Ambiti is filled only
        // when scope-based visibility is on.
        var destinatari = conn.Query<UserData>($"""
            {UserSql}, CAST(CASE WHEN D.APERTO = 'Y' THEN 1 ELSE 0 END AS bit) AS Aperto
            FROM MSG_DESTINATARI D JOIN NGT_UTENTI NU ON NU.ID_UTENTE = D.ID_UTENTE
            {UserJoins}
            WHERE D.ID_MESSAGGIO = @id
            ORDER BY NU.DESCR_UTENTE
            """, new { id, scope }).Select(u => u.ToDestinatario(u.Aperto, online)).ToList();
        var links = Links(conn, id);
        var allegati = Allegati(conn, id);
        // Posts come oldest first.
        var posts = conn.Query<DiscussionePost>("""
            SELECT P.ID_MESSAGGIO AS IdDiscussion, P.ID_UTENTE AS IdUtente, ISNULL(U.DESCR_UTENTE, '') AS Autore,
                   ISNULL(P.TESTO, '') AS Testo, P.UPDATED_ON AS UpdatedOn
            FROM MSG_DISCUSSION_POSTS P LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = P.ID_UTENTE
            WHERE P.ID_MESSAGGIO = @id ORDER BY P.UPDATED_ON
            """, new { id }).ToList();
        var discussion = h.IS_DISCUSSION == "Y";
        var closed = h.IS_CLOSED == "Y";
        // The first kord 12 link by link id is the message's revision; 0 when there is none.
        var revision = links.FirstOrDefault(l => l.KordApp == MessaggiRules.KordDocumenti)?.IdItem ?? 0;
        // DiscussioneChiusa is true only for a discussion, and a plain message gets actions that
        // are all false.
        return new MessaggioDetail(
            h.ID_MESSAGGIO, h.ID_UTENTE, h.DESCR_UTENTE ?? "", h.OGGETTO ?? "", html, text, h.DATA_MESSAGGIO,
            h.RICHIEDI_CONFERMA == "Y", discussion, discussion && closed,
            h.ID_FILE_DOC, h.ID_ORIGINE_DOC, revision,
            destinatari, links, allegati, posts, Poll(conn, id, userId),
            discussion ? MessaggiPolicy.Discussion(h.ID_UTENTE == userId, pers1, closed) : new DiscussionActions(false, false, false));
    }

    /// <summary>The body as HTML (TESTO_HTML, else the RTF of TESTO converted) and as plain text.</summary>
    private (string Html, string Text) Body(IDbConnection conn, int id)
    {
        // Without the TESTO_HTML column the query selects a null in its place, so the RTF path is
        // taken.
        var cols = HasTestoHtml(conn, null) ? "TESTO, TESTO_HTML" : "TESTO, NULL AS TESTO_HTML";
        var b = conn.QueryFirst<(string? Testo, string? TestoHtml)>($"SELECT {cols} FROM MSG_MESSAGGI WHERE ID_MESSAGGIO = @id", new { id });
        // A non-blank TESTO_HTML wins; otherwise the RTF in TESTO is converted, treating a null
        // TESTO as an empty string. The plain text is always derived from the chosen HTML.
        var html = !string.IsNullOrWhiteSpace(b.TestoHtml) ? b.TestoHtml! : _rtf.ToHtmlBody(b.Testo ?? "");
        return (html, NoteHtml.ToPlainText(html) ?? "");
    }

    private List<MessaggioLink> Links(IDbConnection conn, int id)
        => conn.Query<(int IdLink, int KordApp, int IdItem)>(
                "SELECT ID_LINK, KORD_APP, ID_ITEM FROM MSG_LINK WHERE ID_MESSAGIO = @id ORDER BY ID_LINK", new { id })
            .Select(l =>
            {
                // Only revision links get their document and folder; the default tuple leaves both
                // null for the other links.
                var doc = l.KordApp == MessaggiRules.KordDocumenti
                    ? conn.QueryFirstOrDefault<(int? IdDocumento, int? IdCartella)>("""
                        SELECT DR.ID_DOCUMENTO, DD.ID_CARTELLA FROM DOC_REVISIONI DR
                        JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO WHERE DR.ID_REVISIONE = @IdItem
                        """, new { l.IdItem })
                    : default;
                // A record that is gone gets an empty description. Visibility is checked per link
                // through LinkItemVisible, which opens its own connection.
                return new MessaggioLink(l.IdLink, l.KordApp, l.IdItem, MessaggiRules.KordDesc(l.KordApp),
                    ItemDesc(conn, l.KordApp, l.IdItem) ?? "", LinkItemVisible(l.KordApp, l.IdItem),
                    doc.IdDocumento, doc.IdCartella);
            }).ToList();

    private static List<MessaggioAllegato> Allegati(IDbConnection conn, int id)
        => conn.Query<MessaggioAllegato>("""
            SELECT ID_DOC_FILE AS IdDocFile, ISNULL(DESCRIZIONE, '') AS Descrizione, ISNULL(ESTENSIONE_FILE, '') AS Estensione
            FROM MSG_ATTACHMENTS WHERE ID_MESSAGGIO = @id ORDER BY ID_DOC_FILE
            """, new { id }).ToList();

    private static List<MessaggioPollOption> Poll(IDbConnection conn, int id, int userId)
    {
        // All votes of the message are read once and grouped by option; an option with no votes
        // gets an empty group and a count of 0.
        var votes = conn.Query<(int IdPoll, int IdUtente, string? DescrUtente)>("""
            SELECT V.ID_POLL, V.ID_UTENTE, U.DESCR_UTENTE
            FROM MSG_POLL_VOTES V JOIN MSG_POLL P ON P.ID_POLL = V.ID_POLL
            LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = V.ID_UTENTE
            WHERE P.ID_MESSAGGIO = @id
            """, new { id }).ToLookup(v => v.IdPoll);
        // Options come in id order, each with its vote count, whether the user voted for it, and
        // who voted.
        return conn.Query<(int IdPoll, string? Descrizione)>(
                "SELECT ID_POLL, DESCRIZIONE FROM MSG_POLL WHERE ID_MESSAGGIO = @id ORDER BY ID_POLL", new { id })
            .Select(p => new MessaggioPollOption(p.IdPoll, p.Descrizione ?? "", votes[p.IdPoll].Count(),
                votes[p.IdPoll].Any(v => v.IdUtente == userId),
                votes[p.IdPoll].Select(v => new MessaggioPollVoter(v.IdUtente, v.DescrUtente)).ToList()))
            .ToList();
    }

    // ---------------- Sending ----------------

    /// <summary>
    /// Stores the message in one transaction: head, recipients, links (with the document revision),
    /// attachments (uploaded, and those of the source message when asked), poll options. Returns
    /// the new message id.
    /// </summary>
    public virtual int Send(int userId, ComposeRequest request, bool pers1, int mainFileId, int mainFileOrigin)
    {
        // Creating a discussion needs pers1; ordinary messages do not.
        if (request.IsDiscussion && !pers1)
            throw ApiException.Forbidden("Permesso negato per creare discussioni");
        // Non-positive ids and duplicates are dropped before the compose rules check the
        // recipients.
        var recipients = (request.Destinatari ?? []).Where(x => x > 0).Distinct().ToList();
        MessaggiRules.RequireCompose(recipients, request.Oggetto, request.Testo);
        // Attachments are converted before any database work.
        var uploads = (request.Allegati ?? []).Select(MessaggiRules.Attachment).ToList();

        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The source message counts only when the user takes part in it; otherwise it is ignored,
        // along with its participants and attachments.
        var source = request.MessaggioOrigineId is > 0 and int src ? Head(conn, tx, src, userId) : null;
        var sourceParticipants = source is null ? new HashSet<int>() : Participants(conn, tx, source.ID_MESSAGGIO);
        var eligible = Eligible(conn, tx, userId).Select(d => d.IdUtente).ToHashSet();
        // The recipients, the eligible users and the source participants go to
        // MessaggiPolicy.UnauthorizedRecipients. A non-empty result rejects the whole send, and
        // the transaction is disposed without a commit.
        if (MessaggiPolicy.UnauthorizedRecipients(recipients, eligible, sourceParticipants).Count > 0)
            throw ApiException.Validation("destinatari", "Uno o più destinatari non sono validi");

        var revisione = request.RevisioneDocumentoId is > 0 and int rev ? rev : 0;
        // Applies only when the caller gave no main file. The revision's alternative file is used
        // when ID_FILE_ALT is non-zero, else its tagged file when ID_DOC_TAGS is non-zero, else
        // ID_DOC_FILE. A revision that does not exist leaves 0.
        if (mainFileId == 0 && revisione > 0)
        {
            // A revision sent by itself becomes the main document, as the archive sends it.
            mainFileId = conn.ExecuteScalar<int?>("""
                SELECT COALESCE(NULLIF(ID_FILE_ALT, 0), NULLIF(ID_DOC_TAGS, 0), ID_DOC_FILE)
                FROM DOC_REVISIONI WHERE ID_REVISIONE = @revisione
                """, new { revisione }, tx) ?? 0;
            // Origin 0 marks a DOC_FILES id from the documents archive.
            mainFileOrigin = 0;
        }

        // The body is stored twice: the RTF in TESTO, and the HTML in TESTO_HTML when that column
        // exists.
        var (html, rtf) = MessaggiRules.StoredBody(request.Testo);
        var idMsg = Sequences.NextId(conn, tx, MessaggiRules.SeqMessaggio);
        // DATA_MESSAGGIO takes the database server's clock, and the message starts neither deleted
        // nor closed.
        conn.Execute($"""
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, {(HasTestoHtml(conn, tx) ? "TESTO_HTML, " : "")}ID_UTENTE, DATA_MESSAGGIO,
                                      ELIMINATO, RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC, IS_DISCUSSION, IS_CLOSED)
            VALUES (@idMsg, @oggetto, @rtf, {(HasTestoHtml(conn, tx) ? "@html, " : "")}@userId, GETDATE(),
                    'N', @conferma, @mainFileId, @mainFileOrigin, @discussion, 'N')
            """, new
        {
            idMsg, oggetto = (request.Oggetto ?? "").Trim(), rtf, html, userId,
            conferma = request.RichiediConferma ? "Y" : "N", mainFileId, mainFileOrigin,
            discussion = request.IsDiscussion ? "Y" : "N",
        }, tx);
        // One row per recipient with every flag 'N', so each sees it as unread and not yet
        // notified.
        foreach (var uid in recipients)
            conn.Execute("""
                INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
                VALUES (@idMsg, @uid, 'N', 'N', 'N', 'N')
                """, new { idMsg, uid }, tx);

        // Links with a non-positive module or item are dropped. The revision joins them as a kord
        // 12 link, and Distinct keeps one row when it was already among them.
        var links = (request.Links ?? []).Where(x => x.KordApp > 0 && x.IdItem > 0)
            .Select(x => (x.KordApp, x.IdItem)).ToList();
        if (revisione > 0) links.Add((MessaggiRules.KordDocumenti, revisione));
        foreach (var (kord, item) in links.Distinct())
            conn.Execute("INSERT INTO MSG_LINK (ID_LINK, ID_MESSAGIO, KORD_APP, ID_ITEM) VALUES (@idLink, @idMsg, @kord, @item)",
                new { idLink = Sequences.NextId(conn, tx, MessaggiRules.SeqLink), idMsg, kord, item }, tx);

        // Empty uploads are skipped; each file is compressed before storing, and FILE_SIZE is the
        // compressed length.
        foreach (var (nome, ext, contenuto) in uploads.Where(u => u.Contenuto.Length > 0))
        {
            var idFile = Sequences.NextId(conn, tx, MessaggiRules.SeqFile);
            var zip = Syrilio.Documenti.DocZip.Zip(contenuto, idFile, ext);
            conn.Execute("INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, @size, 'Y')",
                new { idFile, zip, size = zip.Length }, tx);
            conn.Execute("""
                INSERT INTO MSG_ATTACHMENTS (ID_MESSAGGIO, ID_DOC_FILE, DESCRIZIONE, ESTENSIONE_FILE)
                VALUES (@idMsg, @idFile, @nome, @ext)
                """, new { idMsg, idFile, nome, ext }, tx);
        }
        // Copies only the attachment rows, so the new message points at the same DOC_FILES rows as
        // its source.
        if (request.IncludiAllegatiOrigine && source is not null)
            conn.Execute("""
                INSERT INTO MSG_ATTACHMENTS (ID_MESSAGGIO, ID_DOC_FILE, DESCRIZIONE, ESTENSIONE_FILE)
                SELECT @idMsg, ID_DOC_FILE, DESCRIZIONE, ESTENSIONE_FILE FROM MSG_ATTACHMENTS WHERE ID_MESSAGGIO = @src
                """, new { idMsg, src = source.ID_MESSAGGIO }, tx);

        // Blank options are skipped and the rest trimmed; with no options the message has no poll.
        foreach (var opzione in (request.OpzioniSondaggio ?? []).Where(o => !string.IsNullOrWhiteSpace(o)))
            conn.Execute("INSERT INTO MSG_POLL (ID_POLL, ID_MESSAGGIO, DESCRIZIONE) VALUES (@idPoll, @idMsg, @descr)",
                new { idPoll = Sequences.NextId(conn, tx, MessaggiRules.SeqPoll), idMsg, descr = opzione.Trim() }, tx);
        tx.Commit();
        return idMsg;
    }

    /// <summary>The sender and the recipients of a message.</summary>
    private static HashSet<int> Participants(IDbConnection conn, IDbTransaction? tx, int idMessaggio)
        => conn.Query<int>("""
            SELECT ID_UTENTE FROM MSG_MESSAGGI WHERE ID_MESSAGGIO = @idMessaggio
            UNION SELECT ID_UTENTE FROM MSG_DESTINATARI WHERE ID_MESSAGGIO = @idMessaggio
            """, new { idMessaggio }, tx).ToHashSet();

    /// <summary>A reply, reply to all or forward of the message, quoting it.</summary>
    public virtual ReplySeed ComposeSeed(int id, int userId, string mode)
    {
        // The mode is parsed before any database work.
        var m = MessaggiRules.ParseSeedMode(mode);
        using var conn = _db.Create();
        var h = RequireHead(conn, null, id, userId);
        var (html, _) = Body(conn, id);
        var destinatari = conn.Query<int>("SELECT ID_UTENTE FROM MSG_DESTINATARI WHERE ID_MESSAGGIO = @id", new { id });
        // SeedRecipients picks the ids from the mode, the user, the sender and the original
        // recipients.
        var ids = MessaggiRules.SeedRecipients(m, userId, h.ID_UTENTE, destinatari);
        // An empty list skips the query rather than sending an empty IN.
        var info = ids.Count == 0 ? [] : conn.Query<ReplySeedRecipient>(
            "SELECT ID_UTENTE AS IdUtente, ISNULL(DESCR_UTENTE, '') AS Descr FROM NGT_UTENTI WHERE ID_UTENTE IN @ids",
            new { ids }).ToList();
        // Links are carried with their descriptions, null for a record that is gone, without
        // checking whether the user may open them.
        var links = conn.Query<(int KordApp, int IdItem)>(
                "SELECT KORD_APP, ID_ITEM FROM MSG_LINK WHERE ID_MESSAGIO = @id ORDER BY ID_LINK", new { id })
            .Select(l => new MessaggioLinkRequest(l.KordApp, l.IdItem, ItemDesc(conn, l.KordApp, l.IdItem))).ToList();
        // Only a forward carries the attachments; the original id goes along as the source of the
        // new message.
        return new ReplySeed(
            MessaggiRules.SeedSubject(m, h.OGGETTO),
            MessaggiRules.SeedBody(h.DESCR_UTENTE ?? "", h.DATA_MESSAGGIO, h.OGGETTO, html),
            ids, links, m == MessaggiRules.SeedMode.Forward ? Allegati(conn, id) : [], id, info);
    }

    // ---------------- Files ----------------

    public virtual MessaggioAllegatoFile DownloadAttachment(int id, int fileId, int userId)
    {
        using var conn = _db.Create();
        // The participant check comes before the file is read.
        RequireHead(conn, null, id, userId);
        var f = conn.QueryFirstOrDefault<FileData>("""
            SELECT DF.DOCUMENT, DF.IS_COMPRESSED, A.DESCRIZIONE AS NOME
            FROM MSG_ATTACHMENTS A JOIN DOC_FILES DF ON DF.ID_DOC_FILE = A.ID_DOC_FILE
            WHERE A.ID_MESSAGGIO = @id AND A.ID_DOC_FILE = @fileId
            """, new { id, fileId });
        // A missing attachment and one without content both end in not found; a blank name falls
        // back to "allegato" plus the file id.
        return f?.ToFile("allegato" + fileId) ?? throw ApiException.NotFound("Allegato non trovato");
    }

    public virtual MessaggioAllegatoFile DownloadMainDocument(int id, int userId)
    {
        using var conn = _db.Create();
        var h = RequireHead(conn, null, id, userId);
        if (h.ID_FILE_DOC <= 0) throw ApiException.NotFound("Documento non trovato");
        // Origin 0 reads DOC_FILES directly and names the file from the linked revision; any other
        // origin reads the DOC_ALTRI_FILE row of that origin, with its extension.
        var f = h.ID_ORIGINE_DOC == 0
            ? conn.QueryFirstOrDefault<FileData>($"""
                SELECT DF.DOCUMENT, DF.IS_COMPRESSED, {ArchiveName} AS NOME
                FROM DOC_FILES DF {ArchiveJoin}
                WHERE DF.ID_DOC_FILE = @idFile
                """, new { idFile = h.ID_FILE_DOC, id })
            : conn.QueryFirstOrDefault<FileData>("""
                SELECT DF.DOCUMENT, DF.IS_COMPRESSED, F.DESCRIZIONE AS NOME, F.ESTENSIONE_FILE AS EXT
                FROM DOC_ALTRI_FILE F JOIN DOC_FILES DF ON DF.ID_DOC_FILE = F.ID_DOC_FILE
                WHERE F.ID_FILE = @idFile AND F.ID_ORIGINE = @origine
                """, new { idFile = h.ID_FILE_DOC, origine = h.ID_ORIGINE_DOC });
        return f?.ToFile("documento" + h.ID_FILE_DOC) ?? throw ApiException.NotFound("Documento non trovato");
    }

    /// <summary>The archive revision the main file belongs to (the message's kord 12 link).</summary>
    private const string ArchiveJoin = """
        OUTER APPLY (SELECT TOP (1) DR.ID_REVISIONE, DD.DESCR_DOCUMENTO, DD.STATO,
                            CASE WHEN DR.ID_FILE_ALT = DF.ID_DOC_FILE THEN DR.ESTENSIONE_FILE_ALT
                                 WHEN DR.ID_DOC_TAGS = DF.ID_DOC_FILE THEN DR.ESTENSIONE_FILE_TAG
                                 ELSE DR.ESTENSIONE_FILE END AS ESTENSIONE
                     FROM MSG_LINK L JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE = L.ID_ITEM
                     JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
                     WHERE L.ID_MESSAGIO = @id AND L.KORD_APP = 12 ORDER BY L.ID_LINK) R
        """;

    /// <summary>
    /// ArchiveJoin takes the message's first kord 12 link, and the revision extension that matches
    /// whichever of its files the main file is. For example, "Report" with " pdf" or ".pdf" gives
    /// "Report.pdf", a null extension gives "Report", and no revision gives "documento".
    /// </summary>
    private const string ArchiveName = "ISNULL(R.DESCR_DOCUMENTO, 'documento') + CASE WHEN LEFT(LTRIM(R.ESTENSIONE), 1) = '.' THEN LTRIM(R.ESTENSIONE) WHEN R.ESTENSIONE IS NULL THEN '' ELSE '.' + LTRIM(R.ESTENSIONE) END";

    /// <summary>The main document as the viewer opens it; null when the message has none.</summary>
    public virtual OnlyOfficeMainDocInfo? MainDocumentOnlyOfficeInfo(int id, int userId)
    {
        using var conn = _db.Create();
        var h = RequireHead(conn, null, id, userId);
        // A message without a main file has nothing to open.
        if (h.ID_FILE_DOC <= 0) return null;
        var r = h.ID_ORIGINE_DOC == 0
            ? conn.QueryFirstOrDefault<DocInfoData>($"""
                SELECT DF.ID_DOC_FILE, R.ESTENSIONE AS EXT, {ArchiveName} AS TITLE, ISNULL(DF.FILE_SIZE, 0) AS SIZE,
                       CAST(CASE WHEN R.STATO = 'O' THEN 1 ELSE 0 END AS bit) AS OBSOLETO
                FROM DOC_FILES DF {ArchiveJoin}
                WHERE DF.ID_DOC_FILE = @idFile
                """, new { idFile = h.ID_FILE_DOC, id })
            : conn.QueryFirstOrDefault<DocInfoData>("""
                SELECT DF.ID_DOC_FILE, F.ESTENSIONE_FILE AS EXT, F.DESCRIZIONE AS TITLE, ISNULL(DF.FILE_SIZE, 0) AS SIZE,
                       CAST(0 AS bit) AS OBSOLETO
                FROM DOC_ALTRI_FILE F JOIN DOC_FILES DF ON DF.ID_DOC_FILE = F.ID_DOC_FILE
                WHERE F.ID_FILE = @idFile AND F.ID_ORIGINE = @origine
                """, new { idFile = h.ID_FILE_DOC, origine = h.ID_ORIGINE_DOC });
        // The extension is trimmed and its leading dot removed, so " .docx" becomes "docx"; only
        // archive documents can be obsolete, when their STATO is 'O'.
        return r is null ? null
            : new OnlyOfficeMainDocInfo(r.ID_DOC_FILE, r.EXT?.Trim().TrimStart('.'), r.TITLE, r.SIZE, r.OBSOLETO, h.ID_ORIGINE_DOC);
    }

    // ---------------- Flags, discussions, poll ----------------

    public virtual void SetRead(int id, int userId, bool read)
    {
        using var conn = _db.Create();
        // Only the user's recipient copy changes; when there is none, as for a message the user
        // only sent, the result is not found.
        if (conn.Execute("UPDATE MSG_DESTINATARI SET LETTO = @flag WHERE ID_MESSAGGIO = @id AND ID_UTENTE = @userId",
                new { id, userId, flag = read ? "Y" : "N" }) == 0)
            throw ApiException.NotFound(NotFound);
    }

    /// <summary>
    /// Removes the message from the box: the user's received copy, or the sent message for its
    /// sender (a discussion: whichever of the two the user holds).
    /// </summary>
    public virtual void Delete(int id, int userId, MessaggiBox box)
    {
        using var conn = _db.Create();
        var recipientCopy = "UPDATE MSG_DESTINATARI SET ELIMINATO = 'Y' WHERE ID_MESSAGGIO = @id AND ID_UTENTE = @userId";
        var sentCopy = "UPDATE MSG_MESSAGGI SET ELIMINATO = 'Y' WHERE ID_MESSAGGIO = @id AND ID_UTENTE = @userId";
        // The received box touches the recipient copy, the sent box the sender's row, and any
        // other box both; not found results only when neither changed.
        var n = box switch
        {
            MessaggiBox.Ricevuti => conn.Execute(recipientCopy, new { id, userId }),
            MessaggiBox.Inviati => conn.Execute(sentCopy, new { id, userId }),
            _ => conn.Execute(recipientCopy, new { id, userId }) + conn.Execute(sentCopy, new { id, userId }),
        };
        if (n == 0) throw ApiException.NotFound(NotFound);
    }

    /// <summary>Adds a post to an open discussion; the other participants see it as new.</summary>
    public virtual void Post(int id, int userId, string testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) throw ApiException.Validation("testo", "Il testo del post è vuoto");
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var h = RequireDiscussion(conn, tx, id, userId);
        // pers1 plays no part in posting, so false is passed.
        if (!MessaggiPolicy.Discussion(h.ID_UTENTE == userId, false, h.IS_CLOSED == "Y").CanPost)
            throw ApiException.Conflict("La discussione è chiusa");
        conn.Execute("INSERT INTO MSG_DISCUSSION_POSTS (ID_MESSAGGIO, ID_UTENTE, TESTO, UPDATED_ON) VALUES (@id, @userId, @testo, GETDATE())",
            new { id, userId, testo = testo.Trim() }, tx);
        // Every other recipient who has not deleted the discussion sees it as unread and
        // unnotified again; the poster's own row is left as it is.
        conn.Execute("""
            UPDATE MSG_DESTINATARI SET LETTO = 'N', NOTIFICATO = 'N'
            WHERE ID_MESSAGGIO = @id AND ID_UTENTE <> @userId AND ELIMINATO = 'N'
            """, new { id, userId }, tx);
        tx.Commit();
    }

    private static HeadData RequireDiscussion(IDbConnection conn, IDbTransaction? tx, int id, int userId)
    {
        var h = RequireHead(conn, tx, id, userId);
        // A message that is not a discussion is reported as a missing discussion.
        return h.IS_DISCUSSION == "Y" ? h : throw ApiException.NotFound("Discussione non trovata");
    }

    /// <summary>Closes or reopens a discussion: its creator, or a user with Pers1 on messages.</summary>
    public virtual void SetClosed(int id, int userId, bool closed, bool pers1)
    {
        using var conn = _db.Create();
        var h = RequireDiscussion(conn, null, id, userId);
        if (!MessaggiPolicy.Discussion(h.ID_UTENTE == userId, pers1, h.IS_CLOSED == "Y").CanCloseOrReopen)
            throw ApiException.Forbidden("Permesso negato per chiudere la discussione");
        // The flag is written as asked, whatever it was before.
        conn.Execute("UPDATE MSG_MESSAGGI SET IS_CLOSED = @flag WHERE ID_MESSAGGIO = @id", new { id, flag = closed ? "Y" : "N" });
    }

    /// <summary>The creator of an open discussion brings eligible users into it.</summary>
    public virtual void AddParticipants(int id, int userId, IReadOnlyList<int> idUtenti)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var h = RequireDiscussion(conn, tx, id, userId);
        if (!MessaggiPolicy.Discussion(h.ID_UTENTE == userId, false, h.IS_CLOSED == "Y").CanAddUsers)
            throw ApiException.Forbidden("Permesso negato per aggiungere partecipanti");
        // The present participants are the creator and the recipients.
        var present = Participants(conn, tx, id);
        var eligible = Eligible(conn, tx, userId).Select(d => d.IdUtente).ToHashSet();
        // A null list counts as empty; the present participants go to the policy along with the
        // eligible users.
        if (MessaggiPolicy.UnauthorizedRecipients(idUtenti ?? [], eligible, present).Count > 0)
            throw ApiException.Validation("idUtenti", "Uno o più utenti non sono validi");
        // Only users not yet present get a row, each once, unread and not notified.
        foreach (var uid in (idUtenti ?? []).Distinct().Where(x => !present.Contains(x)))
            conn.Execute("""
                INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
                VALUES (@id, @uid, 'N', 'N', 'N', 'N')
                """, new { id, uid }, tx);
        tx.Commit();
    }

    /// <summary>The user's vote on the message's poll: one option, replacing an earlier vote.</summary>
    public virtual void Vote(int id, int pollId, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        RequireHead(conn, tx, id, userId);
        // The option must belong to this message.
        if (conn.ExecuteScalar<int>("SELECT COUNT(1) FROM MSG_POLL WHERE ID_POLL = @pollId AND ID_MESSAGGIO = @id",
                new { pollId, id }, tx) == 0)
            throw ApiException.NotFound("Opzione non trovata");
        // The user's earlier vote on any option of this message is removed first, so each user
        // holds one vote per poll.
        conn.Execute("""
            DELETE FROM MSG_POLL_VOTES WHERE ID_UTENTE = @userId
              AND ID_POLL IN (SELECT ID_POLL FROM MSG_POLL WHERE ID_MESSAGGIO = @id)
            """, new { id, userId }, tx);
        conn.Execute("INSERT INTO MSG_POLL_VOTES (ID_POLL, ID_UTENTE) VALUES (@pollId, @userId)", new { pollId, userId }, tx);
        tx.Commit();
    }

    // ---------------- Row shapes ----------------

    private sealed class RowData
    {
        public int IdMessaggio { get; set; }
        public int IdMittente { get; set; }
        public string Mittente { get; set; } = "";
        public string Oggetto { get; set; } = "";
        public DateTime DataMessaggio { get; set; }
        public string Destinatari { get; set; } = "";
        public bool Letto { get; set; }
        public bool Aperto { get; set; }
        public int IdFileDoc { get; set; }
        public int IdOrigineDoc { get; set; }
        public bool RichiediConferma { get; set; }
        public bool DiscussioneChiusa { get; set; }
        public int Recipients { get; set; }
        public int Opened { get; set; }

        /// <summary>
        /// OpenedStatus turns the recipient and opened counts into the row's opened status.
        /// </summary>
        public MessaggioRow ToRow() => new(IdMessaggio, IdMittente, Mittente, Oggetto, DataMessaggio, Destinatari,
            Letto, Aperto, IdFileDoc, IdOrigineDoc, RichiediConferma, DiscussioneChiusa,
            MessaggiRules.OpenedStatus(Recipients, Opened));
    }

    /// <summary>
    /// Aperto is filled only by Detail's query; Eligible always passes false.
    /// </summary>
    private sealed class UserData
    {
        public int IdUtente { get; set; }
        public string CodUtente { get; set; } = "";
        public string DescrUtente { get; set; } = "";
        public string Reparto { get; set; } = "";
        public string Azienda { get; set; } = "";
        public string Ambiti { get; set; } = "";
        public bool Aperto { get; set; }

        public MessaggioDestinatario ToDestinatario(bool aperto, IReadOnlySet<int> online)
            => new(IdUtente, CodUtente, DescrUtente, Reparto, Azienda, aperto, online.Contains(IdUtente), Ambiti);
    }

    /// <summary>
    /// Nullable columns let ReadOptions apply a default to each one separately.
    /// </summary>
    private sealed class OptionsData
    {
        public string? NOTIFY_MESSAGES { get; set; }
        public int? MAX_MESSAGES { get; set; }
        public string? NOTIFY_DISCUSSION { get; set; }
        public int? MAX_CLOSED_DISCUSSION { get; set; }
        public int? DISCUSSION_DISPLAY_TIME { get; set; }
    }

    private sealed class HeadData
    {
        public int ID_MESSAGGIO { get; set; }
        public int ID_UTENTE { get; set; }
        public string? OGGETTO { get; set; }
        public DateTime DATA_MESSAGGIO { get; set; }
        public string? RICHIEDI_CONFERMA { get; set; }
        public string? IS_DISCUSSION { get; set; }
        public string? IS_CLOSED { get; set; }
        public int ID_FILE_DOC { get; set; }
        public int ID_ORIGINE_DOC { get; set; }
        public string? DESCR_UTENTE { get; set; }
    }

    private sealed class FileData
    {
        public byte[]? DOCUMENT { get; set; }
        public string? IS_COMPRESSED { get; set; }
        public string? NOME { get; set; }
        public string? EXT { get; set; }

        /// <summary>
        /// Null content means no file, and compressed content is unzipped. A blank name falls back
        /// to the given name, and EnsureExtension gets the EXT column, which only the
        /// DOC_ALTRI_FILE query selects.
        /// </summary>
        public MessaggioAllegatoFile? ToFile(string fallback)
        {
            if (DOCUMENT is null) return null;
            var content = string.Equals(IS_COMPRESSED?.Trim(), "Y", StringComparison.OrdinalIgnoreCase)
                ? Syrilio.Documenti.DocZip.Unzip(DOCUMENT) : DOCUMENT;
            return new MessaggioAllegatoFile(content, Syrilio.Documenti.DocFileNaming.EnsureExtension(string.IsNullOrWhiteSpace(NOME) ? fallback : NOME.Trim(), EXT?.Trim()));
        }
    }

    /// <summary>
    /// The main document's file id, extension, title, size and obsolete flag, as
    /// MainDocumentOnlyOfficeInfo reads them.
    /// </summary>
    private sealed class DocInfoData
    {
        public int ID_DOC_FILE { get; set; }
        public string? EXT { get; set; }
        public string? TITLE { get; set; }
        public long SIZE { get; set; }
        public bool OBSOLETO { get; set; }
    }
}
