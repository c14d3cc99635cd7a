using System.Net;
using Syrilio.Common;
using Syrilio.Preferiti;

namespace Syrilio.Messaggi;

/// <summary>
/// Rules of MessaggiRepository that need no database: the box filters, the linked-record sources,
/// the notification feed, the reply seed and the stored form of a message body.
/// </summary>
public static class MessaggiRules
{
    /// <summary>Sequences of the message tables (SW9_SEQUENCES).</summary>
    public const string SeqMessaggio = "MSGN_ID_MESSAGGIO";
    public const string SeqLink = "MSGN_ID_MSG_LINK";
    public const string SeqPoll = "MSGN_ID_POLL";
    public const string SeqFile = "DOCN_ID_FILE";

    /// <summary>Kord of the documents archive: a MSG_LINK of this kord holds a revision id.</summary>
    public const int KordDocumenti = 12;

    /// <summary>
    /// The row filter of each box, on MSG_MESSAGGI M and the user's own MSG_DESTINATARI D (LEFT
    /// JOIN, so D is null for a message the user sent).
    /// </summary>
    public static string BoxWhere(MessaggiBox box) => box switch
    {
        MessaggiBox.Ricevuti => "D.ELIMINATO = 'N' AND ISNULL(M.IS_DISCUSSION, 'N') <> 'Y'",
        MessaggiBox.Inviati => "M.ID_UTENTE = @userId AND M.ELIMINATO = 'N' AND ISNULL(M.IS_DISCUSSION, 'N') <> 'Y'",
        MessaggiBox.DiscussioniAperte => "M.IS_DISCUSSION = 'Y' AND ISNULL(M.IS_CLOSED, 'N') <> 'Y' AND " + Partecipa,
        MessaggiBox.DiscussioniChiuse => "M.IS_DISCUSSION = 'Y' AND M.IS_CLOSED = 'Y' AND " + Partecipa,
        _ => throw ApiException.Validation("box", "Casella non valida"),
    };

    /// <summary>The creator of a discussion, or a participant who has not removed it.</summary>
    private const string Partecipa = "((M.ID_UTENTE = @userId AND M.ELIMINATO = 'N') OR D.ELIMINATO = 'N')";

    /// <summary>
    /// For a sent message: 0 when no recipient has opened it, 1 when some have, 2 when all have.
    /// </summary>
    public static int OpenedStatus(int recipients, int opened)
        => opened <= 0 ? 0 : opened < recipients ? 1 : 2;

    /// <summary>Name of a linkable module, as the link catalogue shows it.</summary>
    public static string KordDesc(int kordApp) => kordApp switch
    {
        15 => "Modelli evento",
        25 => "Valutazioni",
        33 => "Obiettivi",
        _ => PreferitiRules.ModuleCaption(kordApp),
    };

    /// <summary>
    /// Where a linked record is read from and which columns describe it: the favourites' sources,
    /// plus event models, evaluations and objective indicators. Null for a module that cannot be
    /// linked.
    /// </summary>
    public static DescSpec? LinkSpec(int kordApp) => kordApp switch
    {
        15 => new DescSpec("EVA_TEMPL_TESTATA T", "T.ID_TEMPLATE_EVENTO", ["T.DESCR_TEMPLATE"]),
        25 => new DescSpec("VFO_TESTATA_VAL V LEFT JOIN GCF_ANAGRAFICA G ON G.ID_CONTO = V.ID_CONTO",
            "V.ID_TESTATA_VAL", ["G.COD_CONTO", "G.RAGIONE_SOCIALE"]),
        33 => new DescSpec("SSI_OBIETTIVI_INDICATORI O LEFT JOIN SSI_INDICATORI I ON I.ID_INDICATORE = O.ID_INDICATORE",
            "O.ID_OBIETTIVO_INDICATORE", ["I.COD_INDICATORE", "I.DESCR_INDICATORE"]),
        _ => PreferitiRules.DescFor(kordApp),
    };

    /// <summary>
    /// The search over a module's records: id and description, the description filtered by q
    /// (bound as @q) and ordered; TOP (@take).
    /// </summary>
    public static string LinkItemsSql(DescSpec spec)
    {
        var descr = RecordCaptionSql.Cat([.. spec.Parts]);
        var hidden = spec.HiddenClassAlias is string h ? $" AND {Syrilio.Evento.Domain.HiddenClass.RowVisible(h)}" : "";
        return $"""
            SELECT TOP (@take) {spec.Id} AS Id, {descr} AS Descr
            FROM {spec.From}
            WHERE (@q IS NULL OR {descr} LIKE '%' + @q + '%'){hidden}
            ORDER BY {descr}
            """;
    }

    /// <summary>
    /// The feed as the user's options allow: new messages only when notified, at most MaxMessages
    /// of them; discussion activity only when discussions are notified.
    /// </summary>
    public static MessaggiNotificationFeed Feed(bool notifyNewMessages, int maxMessages, bool notifyDiscussions,
        int displaySeconds, IEnumerable<MessaggioRow> messaggi, IEnumerable<MessaggioRow> discussioni)
        => new(
            notifyNewMessages ? messaggi.Take(Math.Max(maxMessages, 0)).ToList() : [],
            notifyDiscussions ? discussioni.ToList() : [],
            displaySeconds);

    /// <summary>Reply modes of the compose seed.</summary>
    public enum SeedMode { Reply, ReplyAll, Forward }

    public static SeedMode ParseSeedMode(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "reply" or "rispondi" => SeedMode.Reply,
        "replyall" or "reply-all" or "rispondi-tutti" => SeedMode.ReplyAll,
        "forward" or "inoltra" => SeedMode.Forward,
        _ => throw ApiException.Validation("mode", "Modalità non valida"),
    };

    /// <summary>
    /// Recipients of a reply: the sender; of a reply to all: the sender and the other recipients,
    /// without the user; of a forward: none.
    /// </summary>
    public static IReadOnlyList<int> SeedRecipients(SeedMode mode, int userId, int idMittente, IEnumerable<int> destinatari)
        => mode switch
        {
            SeedMode.Reply => [idMittente],
            SeedMode.ReplyAll => new[] { idMittente }.Concat(destinatari).Where(x => x != userId).Distinct().ToList(),
            _ => [],
        };

    /// <summary>"R: " for a reply, "I: " for a forward, not repeated when already there.</summary>
    public static string SeedSubject(SeedMode mode, string? oggetto)
    {
        var prefix = mode == SeedMode.Forward ? "I: " : "R: ";
        var s = (oggetto ?? "").Trim();
        return s.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase) ? s : prefix + s;
    }

    /// <summary>The quoted original under the reply: sender, date, subject and body.</summary>
    public static string SeedBody(string mittente, DateTime data, string? oggetto, string bodyHtml)
        => "<p></p><hr><p><b>Da:</b> " + WebUtility.HtmlEncode(mittente)
           + "<br><b>Data:</b> " + data.ToString("dd/MM/yyyy HH:mm")
           + "<br><b>Oggetto:</b> " + WebUtility.HtmlEncode(oggetto ?? "") + "</p>" + bodyHtml;

    /// <summary>
    /// The body as stored: HTML for TESTO_HTML, and its RTF form for TESTO. Plain text becomes one
    /// paragraph with line breaks.
    /// </summary>
    public static (string Html, string Rtf) StoredBody(string? testo)
    {
        var html = HtmlToLegacyRtf.LooksLikeHtml(testo)
            ? testo!
            : "<p>" + WebUtility.HtmlEncode(testo ?? "").Replace("\r\n", "\n").Replace("\n", "<br>") + "</p>";
        return (html, HtmlToLegacyRtf.Convert(html));
    }

    /// <summary>An uploaded attachment: its file name, extension and content.</summary>
    public static (string Nome, string Ext, byte[] Contenuto) Attachment(MessaggioAllegatoRequest a)
    {
        var nome = Path.GetFileName(a.NomeFile ?? "");
        if (string.IsNullOrWhiteSpace(nome))
            throw ApiException.Validation("allegati", "Nome dell'allegato mancante");
        try
        {
            return (nome, Path.GetExtension(nome), Convert.FromBase64String(a.ContenutoBase64 ?? ""));
        }
        catch (FormatException)
        {
            throw ApiException.Validation("allegati", "Contenuto dell'allegato non valido");
        }
    }

    /// <summary>Why a compose is refused, as a validation error; nothing when it may be sent.</summary>
    public static void RequireCompose(IReadOnlyCollection<int> recipients, string? oggetto, string? testo)
    {
        switch (MessaggiPolicy.ValidateCompose(recipients, oggetto, testo))
        {
            case "destinatari": throw ApiException.Validation("destinatari", "Indicare almeno un destinatario");
            case "contenuto": throw ApiException.Validation("testo", "Indicare l'oggetto o il testo del messaggio");
        }
    }
}
