/*
 * Reads and writes SMTP/IMAP settings with Dapper. A per-user override row in NGT_USER_SMTP is
 * used when one exists, otherwise the single TAB_PARAMETRI_1 row. The sender address comes from
 * the user's PER_ANAGRAFICA record, while company loads use SMTP_EMAIL_FROM. Loads return
 * MailOptions with only a flag for whether each password is set, plus a Version that is a SHA-256
 * hash of the source row. Both saves validate ports, open a transaction and lock the rows they
 * depend on. They then recompute Version through the private load overloads and compare it with
 * the client's copy, so a mismatch raises a conflict before anything is written.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Opzioni;

public sealed class MailOptionsRepository
{
    /// <summary>
    /// Each public method creates its own connection from this factory and disposes it when it
    /// returns.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public MailOptionsRepository(IDbConnectionFactory db) => _db = db;

    //User's resolved configuration: per-user override when present, else the company defaults.
    public MailOptions Load(int userId)
    {
        // The connection is not opened here. Dapper opens a closed connection for each query and
        // closes it again afterwards.
        using var c = _db.Create();
        return Load(c, userId);
    }

    /// <summary>
    /// Shared by the public Load and by Save. Save passes its transaction so the Version is
    /// recomputed under the locks it holds.
    /// </summary>
    private static MailOptions Load(IDbConnection conn, int userId, IDbTransaction? tx = null)
    {
        // SELECT * puts every column of the override row, including ones not mapped to
        // MailOptions, into the Version hash. QuerySingleOrDefault throws if the user has more
        // than one row.
        var userRow = conn.QuerySingleOrDefault<dynamic?>(sql: "SELECT * FROM NGT_USER_SMTP WHERE ID_UTENTE=@userId", param: new { userId }, tx);
        // QuerySingle throws unless TAB_PARAMETRI_1 has exactly one row. This column list omits
        // SMTP_EMAIL_FROM, so the hash differs from the one LoadCompany computes on the same row.
        var srcRow = userRow ?? conn.QuerySingle<dynamic>(sql: """
            SELECT HOST,PORT,IS_ANONYMOUS,SMTP_USER_NAME,SMTP_PASSWORD,
            USE_SMTP_ONLY,SMTP_USE_TLS,SMTP_SSL_OPTIONS_METHOD,SMTP_AUTH_TYPE,IMAP_HOST,IMAP_PORT,IMAP_USER_NAME,
            IMAP_PASSWORD,IMAP_USE_TLS,IMAP_SSL_OPTIONS_METHOD,IMAP_AUTH_TYPE,IMAP_SENT_FOLDER,REPLY_TO FROM TAB_PARAMETRI_1
            """, param: null, tx);
        IDictionary<string, object?> row = srcRow;
        //The mail address is not part of the saved config: it is the user's employee email.
        var anagrafica = conn.QuerySingleOrDefault<dynamic?>(sql: """
            SELECT TOP 1 P.E_MAIL FromAddress
            FROM (SELECT @userId ID_UTENTE) U
            LEFT JOIN PER_ANAGRAFICA P ON P.ID_UTENTE=U.ID_UTENTE
            ORDER BY P.ID_DIPENDENTE
            """, param: new { userId }, tx);
        // The derived table with a LEFT JOIN yields a row even when the user has no employee
        // record; E_MAIL is then DBNull and FromAddress reads as "". With several employee
        // records, TOP 1 takes the lowest ID_DIPENDENTE. The empty dictionary covers a null
        // result.
        IDictionary<string, object?> extra = anagrafica is null ? new Dictionary<string, object?>() : anagrafica;
        // Reads from the employee row, not from the settings row.
        string S(string key) => Q(key, extra);
        // A missing, null or DBNull value gives a null port. Any other value goes through
        // Convert.ToInt32, which throws on non-numeric text.
        int? I(string key)
        {
            var v = row.TryGetValue(key, out var x) ? x : null;
            return v is null or DBNull ? null : Convert.ToInt32(v);
        }
        // Version also hashes the sender address and whether defaults were used. Changing the
        // employee email, or creating an override row, invalidates a client's copy even when the
        // settings row is unchanged.
        return new MailOptions(
            FromAddress: S("FromAddress"), ReplyTo: Q("REPLY_TO", row), UseSmtpOnly: B("USE_SMTP_ONLY", row), SmtpHost: Q("HOST", row), SmtpPort: I("PORT"),
            SmtpAnonymous: B("IS_ANONYMOUS", row), SmtpUser: Q("SMTP_USER_NAME", row), SmtpPasswordConfigured: !string.IsNullOrEmpty(Q("SMTP_PASSWORD", row)),
            SmtpUseTls: Q("SMTP_USE_TLS", row), SmtpSslMethod: Q("SMTP_SSL_OPTIONS_METHOD", row), SmtpAuthType: Q("SMTP_AUTH_TYPE", row), ImapHost: Q("IMAP_HOST", row), ImapPort: I("IMAP_PORT"), ImapUser: Q("IMAP_USER_NAME", row),
            ImapPasswordConfigured: !string.IsNullOrEmpty(Q("IMAP_PASSWORD", row)), ImapUseTls: Q("IMAP_USE_TLS", row), ImapSslMethod: Q("IMAP_SSL_OPTIONS_METHOD", row),
            ImapAuthType: Q("IMAP_AUTH_TYPE", row), ImapSentFolder: Q("IMAP_SENT_FOLDER", row), UsesCompanyDefaults: userRow is null,
            Version: Snapshot(row, new { identity = S("FromAddress"), defaults = userRow is null }));
    }

    //Company-level configuration: a single global settings row (TAB_PARAMETRI_1).
    public MailOptions LoadCompany()
    {
        using var c = _db.Create();
        return LoadCompany(c);
    }

    /// <summary>
    /// The sender address comes from SMTP_EMAIL_FROM. UsesCompanyDefaults is false and the snapshot
    /// has no identity part.
    /// </summary>
    private static MailOptions LoadCompany(IDbConnection conn, IDbTransaction? tx = null)
    {
        var row = conn.QuerySingle<dynamic>(sql: """
            SELECT SMTP_EMAIL_FROM,REPLY_TO,USE_SMTP_ONLY,HOST,PORT,IS_ANONYMOUS,SMTP_USER_NAME,SMTP_PASSWORD,
            SMTP_USE_TLS,SMTP_SSL_OPTIONS_METHOD,SMTP_AUTH_TYPE,IMAP_HOST,IMAP_PORT,IMAP_USER_NAME,IMAP_PASSWORD,
            IMAP_USE_TLS,IMAP_SSL_OPTIONS_METHOD,IMAP_AUTH_TYPE,IMAP_SENT_FOLDER FROM TAB_PARAMETRI_1
            """, param: null, tx);
        IDictionary<string, object?> r = row;
        // Same null and DBNull handling as Q, duplicated locally.
        string S(string key) { var v = r.TryGetValue(key, out var x) ? x : null; return v is null or DBNull ? "" : v.ToString() ?? ""; }
        int? I(string key) { var v = r.TryGetValue(key, out var x) ? x : null; return v is null or DBNull ? null : Convert.ToInt32(v); }
        // Only "Y" in any case counts as true, so "", "N" or any other text gives false.
        bool Y(string key) { var v = S(key); return v.Equals("Y", StringComparison.OrdinalIgnoreCase); }
        return new MailOptions(
            FromAddress: S("SMTP_EMAIL_FROM"), ReplyTo: S("REPLY_TO"), UseSmtpOnly: Y("USE_SMTP_ONLY"), SmtpHost: S("HOST"), SmtpPort: I("PORT"),
            SmtpAnonymous: Y("IS_ANONYMOUS"), SmtpUser: S("SMTP_USER_NAME"), SmtpPasswordConfigured: !string.IsNullOrEmpty(S("SMTP_PASSWORD")),
            SmtpUseTls: S("SMTP_USE_TLS"), SmtpSslMethod: S("SMTP_SSL_OPTIONS_METHOD"), SmtpAuthType: S("SMTP_AUTH_TYPE"), ImapHost: S("IMAP_HOST"),
            ImapPort: I("IMAP_PORT"), ImapUser: S("IMAP_USER_NAME"), ImapPasswordConfigured: !string.IsNullOrEmpty(S("IMAP_PASSWORD")),
            ImapUseTls: S("IMAP_USE_TLS"), ImapSslMethod: S("IMAP_SSL_OPTIONS_METHOD"), ImapAuthType: S("IMAP_AUTH_TYPE"),
            ImapSentFolder: S("IMAP_SENT_FOLDER"), UsesCompanyDefaults: false, Version: Snapshot(r, null));
    }

    //Port range check when a host is given, enforced by every write path.
    internal static void Validate(MailOptionsForm f)
    {
        // When a host is given, the port must be null or from 1 to 65535. With a blank host any
        // port passes. For example, host "smtp.x" with port 0 throws, with port null passes, and
        // host "" with port 70000 passes.
        if (!string.IsNullOrWhiteSpace(f.SmtpHost) && f.SmtpPort is not ((>= 1 and <= 65535) or null))
            throw ApiException.Validation("smtpPort", "Porta SMTP non valida");
        if (!string.IsNullOrWhiteSpace(f.ImapHost) && f.ImapPort is not ((>= 1 and <= 65535) or null))
            throw ApiException.Validation("imapPort", "Porta IMAP non valida");
    }

    /// <summary>
    /// Sorting by key keeps the hash independent of column order. DBNull is mapped to null so it
    /// serializes. The encrypted password columns are hashed too, so changing only a password
    /// changes the Version. The result is 64 uppercase hex characters.
    /// </summary>
    private static string Snapshot(IDictionary<string, object?> row, object? identity)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            user = row.OrderBy(p => p.Key).Select(p => new { key = p.Key, value = p.Value is DBNull ? null : p.Value }),
            owner = identity
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Ordinal comparison. Any difference, including a null expected value, raises the conflict.
    /// </summary>
    private static void RequireVersion(string expected, string actual)
    {
        if (expected != actual)
            throw ApiException.Conflict("La configurazione email e stata modificata. Ricaricarla prima di salvare.");
    }

    /// <summary>
    /// A null input becomes "", and surrounding whitespace is removed before storing.
    /// </summary>
    private static string Clean(string? v) => v?.Trim() ?? "";
    private static string Yn(bool v) => v ? "Y" : "N";

    /// <summary>
    /// A missing key, null or DBNull gives "", so callers can compare or trim the result without
    /// null checks.
    /// </summary>
    internal static string Q(string key, IDictionary<string, object?> sourceRow) { var v = sourceRow.TryGetValue(key, out var x) ? x : null; return v is null or DBNull ? "" : v.ToString() ?? ""; }
    internal static bool B(string key, IDictionary<string, object?> sourceRow) { return Q(key, sourceRow).Equals("Y", StringComparison.OrdinalIgnoreCase); }

    //Global config save: single settings row. Locked read and optimistic version check, as in Save().
    public void SaveCompany(MailOptionsForm f)
    {
        // Runs before any connection is opened, so bad ports fail without database work.
        Validate(f);
        using var conn = _db.Create();
        // BeginTransaction needs an open connection.
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The update lock on the settings row lasts until the transaction ends, so two saves
        // cannot both pass the version check on the same state.
        conn.Execute(sql: "SELECT 1 FROM TAB_PARAMETRI_1 WITH (UPDLOCK,HOLDLOCK)", param: null, tx);
        // On a conflict the exception leaves the using-scoped transaction uncommitted when it is
        // disposed.
        RequireVersion(f.Version, LoadCompany(conn, tx).Version);
        // Stored ciphertexts, read so a blank form password can keep them.
        var existing = (IDictionary<string, object?>)conn.QuerySingle<dynamic>(sql: "SELECT SMTP_PASSWORD,IMAP_PASSWORD FROM TAB_PARAMETRI_1 WITH (UPDLOCK,HOLDLOCK)", param: null, tx);
        //Secrets are stored through LegacyMailCrypt, never plaintext.
        string SecretFor(string? fresh, string column)
        {
            // A null or empty form password copies the stored column value unchanged. Encrypt("")
            // is used only when that column is NULL.
            if (string.IsNullOrEmpty(fresh))
            {
                var keep = existing[column]?.ToString();
                //Blank secrets store the encrypted empty value.
                return keep ?? LegacyMailCrypt.Encrypt("");
            }
            // Unlike other fields, the password is not trimmed before encryption.
            return LegacyMailCrypt.Encrypt(fresh);
        }
        //keep existing mail secrets if blank
        conn.Execute(sql: """
            UPDATE TAB_PARAMETRI_1 SET SMTP_EMAIL_FROM=@fromAddress,HOST=@host,PORT=@smtpPort,
            IS_ANONYMOUS=@anonymous,SMTP_USER_NAME=@smtpUser,SMTP_PASSWORD=@smtpPassword,USE_SMTP_ONLY=@smtpOnly,
            SMTP_USE_TLS=@smtpTls,SMTP_SSL_OPTIONS_METHOD=@smtpSsl,SMTP_AUTH_TYPE=@smtpAuth,IMAP_HOST=@imapHost,
            IMAP_PORT=@imapPort,IMAP_USER_NAME=@imapUser,IMAP_PASSWORD=@imapPassword,IMAP_USE_TLS=@imapTls,
            IMAP_SSL_OPTIONS_METHOD=@imapSsl,IMAP_AUTH_TYPE=@imapAuth,IMAP_SENT_FOLDER=@imapSent,REPLY_TO=@replyTo
            """, param: new
            {
                fromAddress = Clean(f.FromAddress), host = Clean(f.SmtpHost), smtpPort = f.SmtpPort, anonymous = Yn(f.SmtpAnonymous), smtpUser = Clean(f.SmtpUser),
                smtpPassword = SecretFor(f.SmtpPassword, "SMTP_PASSWORD"), smtpOnly = Yn(f.UseSmtpOnly), smtpTls = Clean(f.SmtpUseTls),
                smtpSsl = Clean(f.SmtpSslMethod), smtpAuth = Clean(f.SmtpAuthType), imapHost = Clean(f.ImapHost), imapPort = f.ImapPort, imapUser = Clean(f.ImapUser),
                imapPassword = SecretFor(f.ImapPassword, "IMAP_PASSWORD"), imapTls = Clean(f.ImapUseTls), imapSsl = Clean(f.ImapSslMethod),
                imapAuth = Clean(f.ImapAuthType), imapSent = Clean(f.ImapSentFolder), replyTo = Clean(f.ReplyTo)
            }, tx);
        // Reached only if every step succeeded, so the settings update is applied as a whole or
        // not at all.
        tx.Commit();
    }

    //Saves the caller's own override. FromAddress persists on the user's employee record, never here.
    public void Save(int userId, MailOptionsForm f)
    {
        Validate(f);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        //User override row -> profile email -> settings baseline locks protect against concurrent config application.
        conn.Execute(sql: "SELECT 1 FROM NGT_USER_SMTP WITH (UPDLOCK,HOLDLOCK) WHERE ID_UTENTE=@userId", param: new { userId }, tx);
        // Locks the user's employee rows, whose E_MAIL feeds the Version and is updated below.
        conn.Execute(sql: "SELECT 1 FROM PER_ANAGRAFICA WITH (UPDLOCK,HOLDLOCK) WHERE ID_UTENTE=@userId", param: new { userId }, tx);
        // HOLDLOCK without UPDLOCK keeps shared locks until commit. The company row, used both as
        // fallback and as the source of copied secrets, cannot change while other readers still
        // proceed.
        conn.Execute(sql: "SELECT 1 FROM TAB_PARAMETRI_1 WITH (HOLDLOCK)", param: null, tx);
        // Recomputed on the locked rows. The hash covers the override or company row, the employee
        // email and the defaults flag.
        RequireVersion(f.Version, Load(conn, userId, tx).Version);
        //The address lives on the employee record (user = employee).
        conn.Execute(sql: "UPDATE PER_ANAGRAFICA SET E_MAIL=@fromAddress WHERE ID_UTENTE=@userId", param: new { fromAddress = Clean(f.FromAddress), userId }, tx);
        // Null when the user has no override row yet. The HOST columns are read for the host
        // comparisons in SecretFor.
        dynamic? existing = conn.QuerySingleOrDefault<dynamic>(sql: "SELECT HOST,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD FROM NGT_USER_SMTP WHERE ID_UTENTE=@userId", param: new { userId }, tx);
        //When copying company config, carry the company's STORED secrets over verbatim (encrypted at
        //rest either way) instead of re-encrypting them each time, for the same server they belong to.
        var companyStored = (IDictionary<string, object?>)conn.QuerySingle<dynamic>(sql: "SELECT HOST,SMTP_PASSWORD,IMAP_HOST,IMAP_PASSWORD FROM TAB_PARAMETRI_1", param: null, tx);
        // Company secrets are offered for copying only on request. companyStored is still needed
        // to detect a user row that holds the company's ciphertext.
        IDictionary<string, object?>? company = f.CopyCompanyPasswords
            ? companyStored
            : null;
        //Secrets are stored through LegacyMailCrypt, never plaintext.
        string SecretFor(string? fresh, string column, string hostColumn, string host)
        {
            // Host matching trims the stored host, compares it with the cleaned form host and
            // ignores case. For example, with copying on, company HOST "smtp.a" and form host
            // "SMTP.A", the company's stored ciphertext is returned unchanged.
            if (string.IsNullOrEmpty(fresh))
            {
                // A NULL company column also gives null here, so the user's own value is
                // considered next.
                var companySecret = company is not null
                    && string.Equals(Q(hostColumn, company).Trim(), host, StringComparison.OrdinalIgnoreCase)
                    ? company[column]?.ToString()
                    : null;
                // Without a matching company secret, the user's existing stored secret is kept,
                // unless it equals the company's stored secret and the host is neither the user's
                // stored one nor the company's.
                // With no override row, the encryption of "" is stored.
                var own = existing is null ? null : ((IDictionary<string, object?>)existing)[column]?.ToString();
                // For example, a user row holds the company's ciphertext for host "old", the
                // company host is "smtp.a", and the form sets "smtp.b" with a blank password. own
                // is cleared and Encrypt("") is stored. Keeping host "old" keeps the copy.
                if (own is not null && own == companyStored[column]?.ToString()
                    && !string.Equals(Q(hostColumn, companyStored).Trim(), host, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Q(hostColumn, (IDictionary<string, object?>)existing).Trim(), host, StringComparison.OrdinalIgnoreCase))
                    own = null;
                // A matching company secret takes precedence over the user's own stored value.
                var keep = companySecret ?? own;
                //Blank secrets store the encrypted empty value.
                return keep ?? LegacyMailCrypt.Encrypt("");
            }
            return LegacyMailCrypt.Encrypt(fresh);
        }
        // SmtpPort and ImapPort keep their form names and bind to @SmtpPort and @ImapPort. The
        // nullable ports are passed as they are, so a null port is stored as NULL.
        var p = new
        {
            userId, host = Clean(f.SmtpHost), f.SmtpPort, anonymous = Yn(f.SmtpAnonymous), smtpUser = Clean(f.SmtpUser),
            smtpPassword = SecretFor(f.SmtpPassword, "SMTP_PASSWORD", "HOST", Clean(f.SmtpHost)), smtpOnly = Yn(f.UseSmtpOnly), smtpTls = Clean(f.SmtpUseTls),
            smtpSsl = Clean(f.SmtpSslMethod), smtpAuth = Clean(f.SmtpAuthType), imapHost = Clean(f.ImapHost), f.ImapPort, imapUser = Clean(f.ImapUser),
            imapPassword = SecretFor(f.ImapPassword, "IMAP_PASSWORD", "IMAP_HOST", Clean(f.ImapHost)), imapTls = Clean(f.ImapUseTls), imapSsl = Clean(f.ImapSslMethod),
            imapAuth = Clean(f.ImapAuthType), imapSent = Clean(f.ImapSentFolder), replyTo = Clean(f.ReplyTo)
        };
        // This is an update-or-insert on ID_UTENTE. The earlier lock with HOLDLOCK on the possibly
        // absent row makes concurrent saves for the same user wait instead of both inserting.
        // SECURETYPES is set to 0 only on insert.
        conn.Execute(sql: """
            UPDATE NGT_USER_SMTP SET HOST=@host,PORT=@SmtpPort,IS_ANONYMOUS=@anonymous,SMTP_USER_NAME=@smtpUser,
            SMTP_PASSWORD=@smtpPassword,USE_SMTP_ONLY=@smtpOnly,SMTP_USE_TLS=@smtpTls,SMTP_SSL_OPTIONS_METHOD=@smtpSsl,
            SMTP_AUTH_TYPE=@smtpAuth,IMAP_HOST=@imapHost,IMAP_PORT=@ImapPort,IMAP_USER_NAME=@imapUser,IMAP_PASSWORD=@imapPassword,
            IMAP_USE_TLS=@imapTls,IMAP_SSL_OPTIONS_METHOD=@imapSsl,IMAP_AUTH_TYPE=@imapAuth,IMAP_SENT_FOLDER=@imapSent,REPLY_TO=@replyTo
            WHERE ID_UTENTE=@userId;
            IF @@ROWCOUNT=0 INSERT INTO NGT_USER_SMTP
            (HOST,PORT,IS_ANONYMOUS,SMTP_USER_NAME,SMTP_PASSWORD,ID_UTENTE,USE_SMTP_ONLY,SMTP_USE_TLS,
             SMTP_SSL_OPTIONS_METHOD,SMTP_AUTH_TYPE,IMAP_HOST,IMAP_PORT,IMAP_USER_NAME,IMAP_PASSWORD,IMAP_USE_TLS,
             IMAP_SSL_OPTIONS_METHOD,IMAP_AUTH_TYPE,IMAP_SENT_FOLDER,SECURETYPES,REPLY_TO)
            VALUES(@host,@SmtpPort,@anonymous,@smtpUser,@smtpPassword,@userId,@smtpOnly,@smtpTls,@smtpSsl,@smtpAuth,@imapHost,@ImapPort,@imapUser,@imapPassword,
             @imapTls,@imapSsl,@imapAuth,@imapSent,0,@replyTo)
            """, param: p, tx);
        // The employee email change and the override row are committed together.
        tx.Commit();
    }
}
