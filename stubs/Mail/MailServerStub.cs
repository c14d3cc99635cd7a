// Stand-in for the SMTP and IMAP mail servers that MailKitTransport, MailConnectionTester and
// PostaImap reach (the hosts named in NGT_USER_SMTP / TAB_PARAMETRI_1: HOST, PORT, IMAP_HOST,
// IMAP_PORT). Two plain-text listeners on loopback, each on a free port (Host, SmtpPort, ImapPort):
// - SMTP: EHLO/HELO, AUTH PLAIN and LOGIN (offered only when a user is given), MAIL, RCPT (the
//   addresses in RejectedRecipients get 550), DATA, RSET, NOOP, QUIT; each accepted mail lands in
//   Received and in the INBOX.
// - IMAP4rev1: CAPABILITY, LOGIN, LIST/LSUB, SELECT/EXAMINE, STATUS, APPEND, SEARCH and FETCH (plain
//   and UID: ALL, UID, OR, NOT, FROM, SUBJECT, TO, SEEN, UNSEEN; UID, FLAGS, INTERNALDATE, ENVELOPE,
//   BODYSTRUCTURE, RFC822.SIZE, BODY[]/BODY.PEEK[]), CLOSE, NOOP, LOGOUT. Folders "INBOX" and "Sent".
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace Syrilio.Stubs.Mail;

public sealed class MailServerStub : IDisposable
{
    public sealed record ReceivedMail(string From, IReadOnlyList<string> To, byte[] Raw);

    public sealed class StoredMessage
    {
        public uint Uid { get; init; }
        public byte[] Raw { get; init; } = [];
        public DateTimeOffset InternalDate { get; init; }
        public HashSet<string> Flags { get; } = new(StringComparer.OrdinalIgnoreCase);
        public MimeMessage Parse() => MimeMessage.Load(new MemoryStream(Raw));
    }

    sealed class Folder(string name, uint uidValidity)
    {
        public string Name { get; } = name;
        public uint UidValidity { get; } = uidValidity;
        public uint NextUid { get; set; } = 1;
        public List<StoredMessage> Messages { get; } = [];
    }

    private readonly TcpListener _smtp = new(IPAddress.Loopback, 0);
    private readonly TcpListener _imap = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly string? _user;
    private readonly string? _password;
    private readonly Dictionary<string, Folder> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public MailServerStub(string? user = null, string? password = null)
    {
        _user = user;
        _password = password;
        _folders["INBOX"] = new Folder("INBOX", 1001);
        _folders["Sent"] = new Folder("Sent", 1002);
        _smtp.Start();
        _imap.Start();
        _ = Accept(_smtp, ServeSmtp);
        _ = Accept(_imap, ServeImap);
    }

    public string Host => "127.0.0.1";
    public int SmtpPort => ((IPEndPoint)_smtp.LocalEndpoint).Port;
    public int ImapPort => ((IPEndPoint)_imap.LocalEndpoint).Port;
    public ConcurrentQueue<ReceivedMail> Received { get; } = new();
    public ISet<string> RejectedRecipients { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Puts a message into a folder, as delivered mail; returns its uid.</summary>
    public uint Deliver(string folder, MimeMessage message, bool seen = false, DateTimeOffset? received = null)
    {
        using var raw = new MemoryStream();
        message.WriteTo(raw);
        return Store(folder, raw.ToArray(), seen ? ["\\Seen"] : [], received ?? DateTimeOffset.Now);
    }

    /// <summary>A copy of the messages of a folder.</summary>
    public IReadOnlyList<StoredMessage> Messages(string folder)
    {
        lock (_lock) return _folders[folder].Messages.ToList();
    }

    public uint UidValidity(string folder)
    {
        lock (_lock) return _folders[folder].UidValidity;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _smtp.Stop();
        _imap.Stop();
    }

    private uint Store(string folder, byte[] raw, IEnumerable<string> flags, DateTimeOffset date)
    {
        lock (_lock)
        {
            var f = _folders[folder];
            var message = new StoredMessage { Uid = f.NextUid++, Raw = raw, InternalDate = date };
            foreach (var flag in flags) message.Flags.Add(flag);
            f.Messages.Add(message);
            return message.Uid;
        }
    }

    private async Task Accept(TcpListener listener, Func<Connection, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await serve(new Connection(client.GetStream())); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
            });
        }
    }

    // ---------------------------------------------------------------- SMTP

    private async Task ServeSmtp(Connection c)
    {
        await c.Write("220 localhost ESMTP stub\r\n");
        string? from = null;
        var to = new List<string>();
        while (await c.ReadLine() is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            var arg = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
            switch (verb)
            {
                case "EHLO":
                    await c.Write("250-localhost\r\n" + (_user is null ? "" : "250-AUTH PLAIN LOGIN\r\n") + "250 8BITMIME\r\n");
                    break;
                case "HELO":
                    await c.Write("250 localhost\r\n");
                    break;
                case "AUTH":
                    await c.Write(await SmtpAuth(c, arg) ? "235 2.7.0 Authentication successful\r\n" : "535 5.7.8 Authentication failed\r\n");
                    break;
                case "MAIL":
                    from = Angle(arg);
                    to.Clear();
                    await c.Write("250 2.1.0 OK\r\n");
                    break;
                // RCPT is accepted even before any MAIL, where an SMTP server answers 503. Such
                // recipients are dropped anyway, because the next MAIL clears the list.
                case "RCPT":
                    var rcpt = Angle(arg);
                    if (RejectedRecipients.Contains(rcpt)) { await c.Write("550 5.1.1 Mailbox unavailable\r\n"); break; }
                    to.Add(rcpt);
                    await c.Write("250 2.1.5 OK\r\n");
                    break;
                case "DATA":
                    if (from is null || to.Count == 0) { await c.Write("503 5.5.1 Bad sequence of commands\r\n"); break; }
                    await c.Write("354 End data with <CR><LF>.<CR><LF>\r\n");
                    var data = new MemoryStream();
                    while (await c.ReadRawLine() is { } raw)
                    {
                        if (raw.Length == 1 && raw[0] == (byte)'.') break;
                        var start = raw.Length > 0 && raw[0] == (byte)'.' ? 1 : 0;
                        data.Write(raw, start, raw.Length - start);
                        data.Write("\r\n"u8);
                    }
                    Received.Enqueue(new ReceivedMail(from, to.ToList(), data.ToArray()));
                    Store("INBOX", data.ToArray(), [], DateTimeOffset.Now);
                    from = null;
                    to.Clear();
                    await c.Write("250 2.0.0 Queued\r\n");
                    break;
                case "RSET":
                    from = null;
                    to.Clear();
                    await c.Write("250 2.0.0 OK\r\n");
                    break;
                case "NOOP":
                    await c.Write("250 2.0.0 OK\r\n");
                    break;
                case "QUIT":
                    await c.Write("221 2.0.0 Bye\r\n");
                    return;
                default:
                    await c.Write("502 5.5.2 Command not implemented\r\n");
                    break;
            }
        }
    }

    private async Task<bool> SmtpAuth(Connection c, string arg)
    {
        if (_user is null) return false;
        var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        string Decode(string? b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64?.Trim() ?? ""));
        if (mechanism == "PLAIN")
        {
            var response = parts.Length > 1 ? parts[1] : await Challenge(c, "");
            var fields = Decode(response).Split('\0');
            return fields.Length == 3 && fields[1] == _user && fields[2] == _password;
        }
        if (mechanism == "LOGIN")
        {
            var user = parts.Length > 1 ? parts[1] : await Challenge(c, "VXNlcm5hbWU6");
            var password = await Challenge(c, "UGFzc3dvcmQ6");
            return Decode(user) == _user && Decode(password) == _password;
        }
        return false;
    }

    private static async Task<string?> Challenge(Connection c, string text)
    {
        await c.Write("334 " + text + "\r\n");
        return await c.ReadLine();
    }

    private static string Angle(string arg)
    {
        var open = arg.IndexOf('<');
        var close = arg.IndexOf('>', open + 1);
        return open >= 0 && close > open ? arg[(open + 1)..close] : arg.Split(':', 2).Last().Trim();
    }

    // ---------------------------------------------------------------- IMAP

    private async Task ServeImap(Connection c)
    {
        await c.Write("* OK IMAP4rev1 stub ready\r\n");
        var authenticated = false;
        Folder? selected = null;
        while (await ReadImapCommand(c) is { } tokens)
        {
            if (tokens.Count < 2 || tokens[0] is not string tag || tokens[1] is not string name) { await c.Write("* BAD command\r\n"); continue; }
            var command = name.ToUpperInvariant();
            var args = tokens.Skip(2).ToList();
            var uid = false;
            if (command == "UID" && args.Count > 0)
            {
                uid = true;
                command = Text(args[0]).ToUpperInvariant();
                args = args.Skip(1).ToList();
            }
            switch (command)
            {
                case "CAPABILITY":
                    await c.Write($"* CAPABILITY IMAP4rev1\r\n{tag} OK CAPABILITY completed\r\n");
                    break;
                case "NOOP":
                    await c.Write($"{tag} OK NOOP completed\r\n");
                    break;
                case "LOGOUT":
                    await c.Write($"* BYE logging out\r\n{tag} OK LOGOUT completed\r\n");
                    return;
                case "LOGIN":
                    // A stub made without a user accepts LOGIN with any two arguments, and further
                    // down it runs mailbox commands with no LOGIN at all. An IMAP server allows
                    // SELECT, FETCH and the like only after authentication.
                    authenticated = args.Count == 2 && (_user is null || (Text(args[0]) == _user && Text(args[1]) == _password));
                    await c.Write(authenticated ? $"{tag} OK LOGIN completed\r\n" : $"{tag} NO [AUTHENTICATIONFAILED] Invalid credentials\r\n");
                    break;
                case "AUTHENTICATE":
                    await c.Write($"{tag} NO unsupported mechanism\r\n");
                    break;
                default:
                    if (!authenticated && _user is not null) { await c.Write($"{tag} NO not authenticated\r\n"); break; }
                    selected = await ImapAuthenticated(c, tag, command, uid, args, selected);
                    break;
            }
        }
    }

    private async Task<Folder?> ImapAuthenticated(Connection c, string tag, string command, bool uid, List<object> args, Folder? selected)
    {
        switch (command)
        {
            case "LIST":
            case "LSUB":
            {
                // The reference name (first argument) is ignored, and a pattern matches only when
                // it is exactly "*", "%" or a folder name. An IMAP server applies the reference
                // and also expands wildcards inside a pattern such as "IN*".
                var pattern = args.Count > 1 ? Text(args[1]) : "";
                var sb = new StringBuilder();
                if (pattern.Length == 0) sb.Append($"* {command} (\\Noselect) \"/\" \"\"\r\n");
                else
                    lock (_lock)
                        foreach (var f in _folders.Values.Where(f => pattern is "*" or "%" || string.Equals(f.Name, pattern, StringComparison.OrdinalIgnoreCase)))
                            sb.Append($"* {command} (\\HasNoChildren) \"/\" {Quote(f.Name)}\r\n");
                await c.Write(sb + $"{tag} OK {command} completed\r\n");
                return selected;
            }
            case "SELECT":
            case "EXAMINE":
            {
                var folder = Find(args.Count > 0 ? Text(args[0]) : "");
                if (folder is null) { await c.Write($"{tag} NO [NONEXISTENT] no such mailbox\r\n"); return null; }
                int exists; uint next;
                lock (_lock) { exists = folder.Messages.Count; next = folder.NextUid; }
                // RECENT is always 0, no UNSEEN code is sent and PERMANENTFLAGS is empty. Flags of
                // a stored message can't be changed over IMAP here, because STORE, COPY and
                // EXPUNGE fall to the BAD answer, unlike a server that implements them.
                await c.Write("* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)\r\n" +
                              "* OK [PERMANENTFLAGS ()] read-only stub\r\n" +
                              $"* {exists} EXISTS\r\n* 0 RECENT\r\n" +
                              $"* OK [UIDVALIDITY {folder.UidValidity}] UIDs valid\r\n" +
                              $"* OK [UIDNEXT {next}] Predicted next UID\r\n" +
                              $"{tag} OK [{(command == "EXAMINE" ? "READ-ONLY" : "READ-WRITE")}] {command} completed\r\n");
                return folder;
            }
            case "STATUS":
            {
                var folder = Find(args.Count > 0 ? Text(args[0]) : "");
                if (folder is null) { await c.Write($"{tag} NO [NONEXISTENT] no such mailbox\r\n"); return selected; }
                var items = args.Count > 1 && args[1] is List<object> list ? list.Select(Text).ToList() : [];
                var values = new List<string>();
                lock (_lock)
                    foreach (var item in items.Select(i => i.ToUpperInvariant()))
                        values.Add(item switch
                        {
                            "MESSAGES" => $"MESSAGES {folder.Messages.Count}",
                            "UNSEEN" => $"UNSEEN {folder.Messages.Count(m => !m.Flags.Contains("\\Seen"))}",
                            "UIDNEXT" => $"UIDNEXT {folder.NextUid}",
                            "UIDVALIDITY" => $"UIDVALIDITY {folder.UidValidity}",
                            _ => $"{item} 0",
                        });
                await c.Write($"* STATUS {Quote(folder.Name)} ({string.Join(' ', values)})\r\n{tag} OK STATUS completed\r\n");
                return selected;
            }
            case "APPEND":
            {
                var folder = Find(args.Count > 0 ? Text(args[0]) : "");
                var literal = args.OfType<byte[]>().LastOrDefault();
                if (folder is null || literal is null) { await c.Write($"{tag} NO [TRYCREATE] no such mailbox\r\n"); return selected; }
                var flags = args.OfType<List<object>>().FirstOrDefault()?.Select(Text) ?? [];
                // The optional date-time argument of APPEND is not used, so the internal date is
                // always the moment of the append, where a server stores the date the client
                // sends.
                Store(folder.Name, literal, flags, DateTimeOffset.Now);
                await c.Write($"{tag} OK APPEND completed\r\n");
                return selected;
            }
            case "SEARCH":
            {
                if (selected is null) { await c.Write($"{tag} BAD no mailbox selected\r\n"); return selected; }
                List<(int Seq, StoredMessage Message)> all;
                lock (_lock) all = selected.Messages.Select((m, i) => (i + 1, m)).ToList();
                var criteria = args;
                if (criteria.Count > 1 && Text(criteria[0]).Equals("CHARSET", StringComparison.OrdinalIgnoreCase)) criteria = criteria.Skip(2).ToList();
                var hits = all.Where(x => Matches(criteria, x.Seq, x.Message, all)).Select(x => uid ? x.Message.Uid : (uint)x.Seq);
                await c.Write($"* SEARCH{string.Concat(hits.Select(h => " " + h))}\r\n{tag} OK SEARCH completed\r\n");
                return selected;
            }
            case "FETCH":
            {
                if (selected is null || args.Count < 2) { await c.Write($"{tag} BAD no mailbox selected\r\n"); return selected; }
                List<(int Seq, StoredMessage Message)> all;
                lock (_lock) all = selected.Messages.Select((m, i) => (i + 1, m)).ToList();
                var set = Text(args[0]);
                var items = args[1] is List<object> list ? list.Select(Text).ToList() : [Text(args[1])];
                if (uid && !items.Any(i => i.Equals("UID", StringComparison.OrdinalIgnoreCase))) items.Insert(0, "UID");
                foreach (var (seq, message) in all.Where(x => InSet(set, uid ? x.Message.Uid : (uint)x.Seq, uid ? all.Max(a => a.Message.Uid) : (uint)all.Count)))
                {
                    var response = new MemoryStream();
                    response.Write(Encoding.ASCII.GetBytes($"* {seq} FETCH ("));
                    var first = true;
                    foreach (var item in items)
                    {
                        if (!first) response.WriteByte((byte)' ');
                        first = false;
                        FetchItem(response, item, message);
                    }
                    response.Write(")\r\n"u8);
                    await c.Write(response.ToArray());
                }
                await c.Write($"{tag} OK FETCH completed\r\n");
                return selected;
            }
            case "CLOSE":
            case "UNSELECT":
                await c.Write($"{tag} OK {command} completed\r\n");
                return null;
            default:
                await c.Write($"{tag} BAD unknown command\r\n");
                return selected;
        }
    }

    private Folder? Find(string name)
    {
        lock (_lock) return _folders.GetValueOrDefault(name);
    }

    private static void FetchItem(MemoryStream output, string item, StoredMessage message)
    {
        var upper = item.ToUpperInvariant();
        void Ascii(string s) => output.Write(Encoding.ASCII.GetBytes(s));
        switch (upper)
        {
            case "UID": Ascii($"UID {message.Uid}"); break;
            case "FLAGS": Ascii($"FLAGS ({string.Join(' ', message.Flags)})"); break;
            case "INTERNALDATE": Ascii($"INTERNALDATE \"{ImapDate(message.InternalDate)}\""); break;
            case "RFC822.SIZE": Ascii($"RFC822.SIZE {message.Raw.Length}"); break;
            case "ENVELOPE": Ascii("ENVELOPE " + Envelope(message.Parse())); break;
            case "BODYSTRUCTURE": Ascii("BODYSTRUCTURE " + BodyStructure(message.Parse().Body)); break;
            case "BODY": Ascii("BODY " + BodyStructure(message.Parse().Body)); break;
            // Fetching BODY[] or RFC822 never sets \Seen here. On an IMAP server those fetches set
            // it in a mailbox selected read-write, and only BODY.PEEK[] leaves it unchanged.
            case "BODY[]":
            case "BODY.PEEK[]":
            case "RFC822":
                Ascii($"{(upper == "RFC822" ? "RFC822" : "BODY[]")} {{{message.Raw.Length}}}\r\n");
                output.Write(message.Raw);
                break;
            // Other items are answered as the item name followed by NIL. These include the macros
            // ALL, FAST and FULL, BODY[HEADER], BODY[TEXT], numbered sections and partial fetches.
            // A server expands the macros and returns the section data.
            default: Ascii($"{item} NIL"); break;
        }
    }

    private static bool Matches(List<object> criteria, int seq, StoredMessage m, List<(int Seq, StoredMessage Message)> all)
    {
        var pos = 0;
        while (pos < criteria.Count)
            if (!Criterion(criteria, ref pos, seq, m, all)) return false;
        return true;
    }

    private static bool Criterion(List<object> c, ref int pos, int seq, StoredMessage m, List<(int Seq, StoredMessage Message)> all)
    {
        var token = c[pos++];
        if (token is List<object> group) return Matches(group, seq, m, all);
        var key = Text(token).ToUpperInvariant();
        string Header(string name) => m.Parse().Headers[name] ?? "";
        switch (key)
        {
            case "ALL": return true;
            case "SEEN": return m.Flags.Contains("\\Seen");
            case "UNSEEN": return !m.Flags.Contains("\\Seen");
            case "NOT": return !Criterion(c, ref pos, seq, m, all);
            case "OR":
                var left = Criterion(c, ref pos, seq, m, all);
                var right = Criterion(c, ref pos, seq, m, all);
                return left || right;
            case "UID": return InSet(Text(c[pos++]), m.Uid, all.Max(a => a.Message.Uid));
            case "FROM": return Header("From").Contains(Text(c[pos++]), StringComparison.OrdinalIgnoreCase);
            case "TO": return Header("To").Contains(Text(c[pos++]), StringComparison.OrdinalIgnoreCase);
            case "SUBJECT": return Header("Subject").Contains(Text(c[pos++]), StringComparison.OrdinalIgnoreCase);
            default: return InSet(key, (uint)seq, (uint)all.Count);
        }
    }

    /// <summary>An IMAP sequence set ("1,3:5,7:*"); "*" is the largest number in use.</summary>
    private static bool InSet(string set, uint value, uint largest)
    {
        uint Number(string s) => s == "*" ? largest : uint.Parse(s, CultureInfo.InvariantCulture);
        foreach (var range in set.Split(','))
        {
            var ends = range.Split(':');
            var a = Number(ends[0]);
            var b = ends.Length > 1 ? Number(ends[1]) : a;
            if (value >= Math.Min(a, b) && value <= Math.Max(a, b)) return true;
        }
        return false;
    }

    private static string ImapDate(DateTimeOffset d)
    {
        var offset = d.Offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return d.ToString("dd-MMM-yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + sign + Math.Abs(offset.Hours).ToString("00") + Math.Abs(offset.Minutes).ToString("00");
    }

    private static string Envelope(MimeMessage m)
    {
        string Addresses(InternetAddressList list)
        {
            var boxes = list.Mailboxes.ToList();
            if (boxes.Count == 0) return "NIL";
            return "(" + string.Concat(boxes.Select(b =>
            {
                var at = b.Address.LastIndexOf('@');
                var local = at < 0 ? b.Address : b.Address[..at];
                var host = at < 0 ? "" : b.Address[(at + 1)..];
                // Address groups are flattened into their mailboxes, whereas an IMAP envelope
                // marks the start and end of each group with special address entries.
                return $"({NString(string.IsNullOrEmpty(b.Name) ? null : Encoded(b.Name))} NIL {Quote(local)} {Quote(host)})";
            })) + ")";
        }
        var sender = m.Sender is null ? m.From : new InternetAddressList([m.Sender]);
        var replyTo = m.ReplyTo.Count == 0 ? m.From : m.ReplyTo;
        return "(" + string.Join(' ',
            NString(m.Headers[HeaderId.Date]?.Trim()),
            NString(m.Subject is null ? null : Encoded(m.Subject)),
            Addresses(m.From), Addresses(sender), Addresses(replyTo),
            Addresses(m.To), Addresses(m.Cc), Addresses(m.Bcc),
            NString(m.InReplyTo is null ? null : "<" + m.InReplyTo + ">"),
            NString(m.MessageId is null ? null : "<" + m.MessageId + ">")) + ")";
    }

    private static string BodyStructure(MimeEntity entity)
    {
        string Params(ContentType type, params string[] skip)
        {
            var ps = type.Parameters.Where(p => !skip.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            return ps.Count == 0 ? "NIL" : "(" + string.Join(' ', ps.Select(p => Quote(p.Name) + " " + Quote(p.Value))) + ")";
        }
        string Disposition(MimeEntity e) => e.ContentDisposition is { } d
            ? "(" + Quote(d.Disposition) + " " + (d.Parameters.Count == 0 ? "NIL" : "(" + string.Join(' ', d.Parameters.Select(p => Quote(p.Name) + " " + Quote(p.Value))) + ")") + ")"
            : "NIL";
        if (entity is Multipart multipart)
            return "(" + string.Concat(multipart.Select(BodyStructure)) + " " + Quote(multipart.ContentType.MediaSubtype)
                   + " " + Params(multipart.ContentType) + " " + Disposition(multipart) + " NIL NIL)";
        var content = new MemoryStream();
        entity.WriteTo(FormatOptions.Default, content, contentOnly: true);
        var size = content.Length;
        var lines = content.ToArray().Count(b => b == (byte)'\n');
        var type = entity.ContentType;
        var basic = string.Join(' ', Quote(type.MediaType), Quote(type.MediaSubtype), Params(type),
            NString(entity.ContentId is null ? null : "<" + entity.ContentId + ">"), "NIL",
            Quote(entity is MimePart part ? TransferEncoding(part.ContentTransferEncoding) : "7BIT"), size.ToString(CultureInfo.InvariantCulture));
        if (entity is MessagePart message && message.Message is { } inner)
            basic += " " + Envelope(inner) + " " + BodyStructure(inner.Body) + " " + lines;
        else if (type.IsMimeType("text", "*"))
            basic += " " + lines;
        // The body description is always NIL even when Content-Description is set, and MD5,
        // language and location are always NIL too.
        return "(" + basic + " NIL " + Disposition(entity) + " NIL NIL)";
    }

    private static string TransferEncoding(ContentEncoding encoding) => encoding switch
    {
        ContentEncoding.Base64 => "BASE64",
        ContentEncoding.QuotedPrintable => "QUOTED-PRINTABLE",
        ContentEncoding.EightBit => "8BIT",
        ContentEncoding.Binary => "BINARY",
        _ => "7BIT",
    };

    private static string Encoded(string text) =>
        System.Text.Encoding.ASCII.GetString(Rfc2047.EncodeText(System.Text.Encoding.UTF8, text));

    private static string NString(string? value) => value is null ? "NIL" : Quote(value);

    /// <summary>A quoted string; text that is not plain ASCII goes MIME-encoded.</summary>
    private static string Quote(string value)
    {
        if (value.Any(ch => ch > 126 || ch == '\r' || ch == '\n')) value = Encoded(value);
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static string Text(object token) => token switch
    {
        string s => s,
        byte[] b => System.Text.Encoding.UTF8.GetString(b),
        _ => "",
    };

    /// <summary>
    /// One command as tokens: atoms and quoted strings as string, parenthesised lists as lists,
    /// literals ({n} after a continuation, {n+} without) as byte arrays.
    /// </summary>
    private static async Task<List<object>?> ReadImapCommand(Connection c)
    {
        var text = new StringBuilder();
        var literals = new List<byte[]>();
        while (true)
        {
            var line = await c.ReadLine();
            if (line is null) return null;
            var m = System.Text.RegularExpressions.Regex.Match(line, @"\{(\d+)(\+?)\}$");
            if (!m.Success) { text.Append(line); break; }
            text.Append(line[..m.Index]).Append('\u0001').Append(literals.Count).Append('\u0001');
            if (m.Groups[2].Value.Length == 0) await c.Write("+ Ready for literal data\r\n");
            literals.Add(await c.ReadExact(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
        }
        var s = text.ToString();
        var pos = 0;
        return Tokens(s, ref pos, literals, nested: false);
    }

    private static List<object> Tokens(string s, ref int pos, List<byte[]> literals, bool nested)
    {
        var result = new List<object>();
        while (pos < s.Length)
        {
            var ch = s[pos];
            if (ch == ' ') { pos++; continue; }
            if (ch == ')' && nested) { pos++; return result; }
            if (ch == '(') { pos++; result.Add(Tokens(s, ref pos, literals, nested: true)); continue; }
            if (ch == '\u0001')
            {
                var end = s.IndexOf('\u0001', pos + 1);
                result.Add(literals[int.Parse(s[(pos + 1)..end], CultureInfo.InvariantCulture)]);
                pos = end + 1;
                continue;
            }
            if (ch == '"')
            {
                var sb = new StringBuilder();
                pos++;
                while (pos < s.Length && s[pos] != '"')
                {
                    if (s[pos] == '\\' && pos + 1 < s.Length) pos++;
                    sb.Append(s[pos++]);
                }
                pos++;
                result.Add(sb.ToString());
                continue;
            }
            var start = pos;
            var depth = 0;
            while (pos < s.Length && (depth > 0 || (s[pos] != ' ' && s[pos] != '(' && s[pos] != ')')))
            {
                if (s[pos] == '[') depth++;
                else if (s[pos] == ']') depth--;
                pos++;
            }
            result.Add(s[start..pos]);
        }
        return result;
    }

    /// <summary>Line and byte reads over one client stream.</summary>
    private sealed class Connection(NetworkStream stream)
    {
        private readonly byte[] _buffer = new byte[8192];
        private int _start;
        private int _end;

        public Task Write(string text) => Write(System.Text.Encoding.UTF8.GetBytes(text));

        public async Task Write(byte[] bytes)
        {
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }

        public async Task<string?> ReadLine() =>
            await ReadRawLine() is { } raw ? System.Text.Encoding.UTF8.GetString(raw) : null;

        /// <summary>One line without its CRLF; null at the end of the stream.</summary>
        public async Task<byte[]?> ReadRawLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (_start == _end && !await Fill()) return line.Length > 0 ? line.ToArray() : null;
                var b = _buffer[_start++];
                if (b == (byte)'\n')
                {
                    var bytes = line.ToArray();
                    return bytes.Length > 0 && bytes[^1] == (byte)'\r' ? bytes[..^1] : bytes;
                }
                line.WriteByte(b);
            }
        }

        public async Task<byte[]> ReadExact(int count)
        {
            var result = new byte[count];
            var done = 0;
            while (done < count)
            {
                if (_start == _end && !await Fill()) throw new IOException("connection closed");
                var n = Math.Min(count - done, _end - _start);
                Array.Copy(_buffer, _start, result, done, n);
                _start += n;
                done += n;
            }
            return result;
        }

        private async Task<bool> Fill()
        {
            _start = 0;
            _end = await stream.ReadAsync(_buffer);
            return _end > 0;
        }
    }
}
