using System.Globalization;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cruscotti;

/// <summary>
/// Write side of the cruscotti editor (create/update/delete/duplicate, chart diagram, permissions,
/// mail sender) plus the lookups the editor needs (groups, users, permessi).
/// </summary>
public class CruscottiWriteRepository
{
    private readonly IDbConnectionFactory _db;
    private const string SeqQuery = "QRYN_ID_QUERY";

    public CruscottiWriteRepository(IDbConnectionFactory db) { _db = db; }

    private static string YN(bool b) => b ? "Y" : "N";

    /// <summary>INSERT the 13 caption fields, then CRU_PERMESSI rows for `userIds`. Returns the new ID_QUERY.</summary>
    public virtual int Insert(CruscottoWriteForm f, IReadOnlyCollection<int>? userIds = null)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // The new id comes from the QRYN_ID_QUERY sequence inside this transaction, not from an
        // identity column.
        var id = Sequences.NextId(conn, tx, SeqQuery);
        // A new query starts with no chart, view type 0, and mail sending off with recurrence 0.
        // Those settings are changed later through their own methods.
        conn.Execute(
            @"
            INSERT INTO CRU_QUERY
              (ID_QUERY, TITOLO_QUERY, DESCR_QUERY, DESCR_GRUPPO, CODICE_QUERY, TIPO_TYPE,
               IS_COMP_DASH_BOARD, IS_SHOW_CHART, VIEW_TYPE, HIDDEN, ID_QAPP_COMMAND,
               MAILSENDER_NOTIFICATION, RECURRENCE_TYPE)
            VALUES
              (@id, @titolo, @descr, @gruppo, @codice, @tipo,
               @comp, 'N', 0, @hidden, @qapp,
               'N', 0)",
            new { id, titolo = f.Titolo, descr = f.Descr, gruppo = f.Gruppo, codice = f.CodiceQuery, tipo = f.Tipo, comp = YN(f.IsCompDashboard), hidden = YN(f.Hidden), qapp = f.IdQappCommand },
            tx);
        // Distinct prevents duplicate user ids from producing two ACL rows for the same user. A
        // null list creates the query with no permessi rows.
        foreach (var userId in (userIds ?? Array.Empty<int>()).Distinct())
            conn.Execute("INSERT INTO CRU_PERMESSI (ID_QUERY, ID_UTENTE) VALUES (@id, @u)", new { id, u = userId }, tx);
        tx.Commit();
        return id;
    }

    private static readonly string SqlLoadPrior =
        "SELECT " + string.Join(", ", CruscottiEditable.Columns) + " FROM CRU_QUERY WHERE ID_QUERY = @id";

    /// <summary>One wide read on the editable slice (same columns Update's WHERE compares);
    /// the prior map is the compare-and-swap reference for the guarded overwrite. Null = not found.</summary>
    public virtual IDictionary<string, object?>? LoadEditable(int id)
    {
        using var conn = _db.Create();
        object? row = conn.Query(SqlLoadPrior, new { id }).FirstOrDefault();
        return row is null ? null : ((IDictionary<string, object?>)row).AsDict();
    }

    /// <summary>Compare-and-swap overwrite; `prior` is the optimistic-concurrency reference: rows=1 patched, 0 stale/missing → caller 409.</summary>
    public virtual int Update(int id, CruscottoWriteForm f, IDictionary<string, object?> prior)
    {
        using var conn = _db.Create();
        var where = new StringBuilder(@"
            UPDATE CRU_QUERY SET
                TITOLO_QUERY=@titolo, DESCR_QUERY=@descr, DESCR_GRUPPO=@gruppo, CODICE_QUERY=@codice,
                TIPO_TYPE=@tipo, IS_COMP_DASH_BOARD=@comp, HIDDEN=@hidden, ID_QAPP_COMMAND=@qapp
            WHERE ID_QUERY=@id");
        var dp = new DynamicParameters();
        dp.Add("id", id); dp.Add("titolo", f.Titolo); dp.Add("descr", f.Descr); dp.Add("gruppo", f.Gruppo);
        dp.Add("codice", f.CodiceQuery); dp.Add("tipo", f.Tipo); dp.Add("comp", YN(f.IsCompDashboard)); dp.Add("hidden", YN(f.Hidden));
        dp.Add("qapp", f.IdQappCommand);
        var i = 0;
        foreach (var col in CruscottiEditable.Columns)
        {
            // Parameter names p0, p1, ... follow the column order of CruscottiEditable.Columns and
            // cannot clash with the named SET parameters.
            var p = "p" + i++;
            // A column missing from `prior` is treated as null and so must be NULL in the database
            // for the update to match.
            var val = prior.TryGetValue(col, out var v) ? v : null;
            // A null prior needs IS NULL, because "col = NULL" is never true in SQL and would make
            // every such update look stale.
            if (val is null)
                where.Append($" AND ({col} IS NULL)");
            else if (val is string)
            {
                // SQL '=' is case-insensitive under the default DB collation: a case-only change
                // (LAudit vs LAUDIT) would otherwise compare equal and mask a conflict.
                where.Append($" AND ({col} = @{p} COLLATE Latin1_General_BIN2)");
                dp.Add(p, val);
            }
            else
            {
                where.Append($" AND ({col} = @{p})");
                dp.Add(p, val);
            }
        }
        // Compare-and-swap: the WHERE matches only if every editable column still equals its value
        // in `prior`, so 1 means patched and 0 means the row changed since LoadEditable or no
        // longer exists. `prior` must come from LoadEditable, or the comparison will not line up
        // with the stored values.
        return conn.Execute(where.ToString(), dp);
    }

    /// <summary>Reads CHART_VIEW under an update row lock, lets the planner decide the outcome and
    /// writes the new bytes only when the outcome is Ok.</summary>
    public virtual ChartDiagramOutcome SetChartDiagram(int id, string expected, string kind)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // UPDLOCK holds the row until commit, so two concurrent diagram saves cannot both read the
        // same CHART_VIEW and overwrite each other.
        var current = conn.ExecuteScalar(
            "SELECT CHART_VIEW FROM CRU_QUERY WITH (UPDLOCK, ROWLOCK) WHERE ID_QUERY=@id",
            new { id }, tx);
        // ExecuteScalar returns null when no row matches. A row whose CHART_VIEW is NULL comes
        // back as DBNull, not null, so it still reaches Plan, as a null byte array.
        if (current is null) return ChartDiagramOutcome.NotFound;
        var (outcome, bytes) = CruscottoChartDiagram.Plan(current as byte[], expected, kind);
        // Any outcome other than Ok writes nothing, but the transaction is still committed to
        // release the lock.
        if (outcome == ChartDiagramOutcome.Ok)
            conn.Execute("UPDATE CRU_QUERY SET CHART_VIEW=@bytes WHERE ID_QUERY=@id", new { id, bytes }, tx);
        tx.Commit();
        return outcome;
    }

    /// <summary>Delete a cruscotto and dependents. History attachments first (FK on history),
    /// then history, recipients, ACL, then the query row itself.</summary>
    public virtual int DeleteCascade(int id)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // This must run before the CRU_HISTORY delete, because the attachments are found through
        // their history rows.
        conn.Execute(
            "DELETE FROM CRU_HISTORY_ATTACHMENTS\n" +
            "                        WHERE ID_CRUSCOTTI_HISTORY IN (SELECT ID_CRUSCOTTI_HISTORY FROM CRU_HISTORY WHERE ID_QUERY=@id)", new { id }, tx);
        conn.Execute("DELETE FROM CRU_HISTORY    WHERE ID_QUERY=@id", new { id }, tx);
        conn.Execute("DELETE FROM CRU_RECIPIENTS WHERE ID_QUERY=@id", new { id }, tx);
        conn.Execute("DELETE FROM CRU_PERMESSI   WHERE ID_QUERY=@id", new { id }, tx);
        // Only this count is returned: 0 means the cruscotto did not exist. The dependent deletes
        // then touched no rows.
        var rows = conn.Execute("DELETE FROM CRU_QUERY WHERE ID_QUERY=@id", new { id }, tx);
        tx.Commit();
        return rows;
    }

    public virtual bool Exists(int id)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CRU_QUERY WHERE ID_QUERY=@id", new { id }) > 0;
    }

    /// <summary>Clone payload+mailsender columns from `sourceId` (notification switched off), apply
    /// caption override + fresh id, write the ACL. Returns 0 when the source does not exist.</summary>
    public virtual int DuplicateFrom(int sourceId, CruscottoWriteForm f, IReadOnlyCollection<int> userIds)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // The id is taken inside the transaction so that the sequence step and the insert share
        // it.
        var newId = Sequences.NextId(conn, tx, SeqQuery);
        var rows = conn.Execute(
            @"
            INSERT INTO CRU_QUERY
              (ID_QUERY, TITOLO_QUERY, DESCR_QUERY, DESCR_GRUPPO, CODICE_QUERY, TIPO_TYPE, IS_COMP_DASH_BOARD,
               IS_SHOW_CHART, GRID_VIEW, PIVOT_VIEW, CHART_VIEW, RB_REPORT, PIVOT_PROPERTY, VIEW_TYPE,
               ID_TEMPLATE, TEMPLATE, ID_PARENT_TEMPLATE_REMOTE, HIDDEN, MAILSENDER_NOTIFICATION, RECURRENCE_TYPE,
               DAY_OF_WEEK, DAY_OF_MONTH, DAY_OF_YEAR, SENDING_START_DATE, SENDING_END_DATE, EMAIL_SUBJECT,
               EMAIL_BODY, SENDING_DATETIME, MONTH_OF_YEAR, ID_QAPP_COMMAND, EMAIL_ATTACHMENT_NAME)
            SELECT
               @id, @titolo, @descr, @gruppo, @codice, @tipo, @comp,
               IS_SHOW_CHART, GRID_VIEW, PIVOT_VIEW, CHART_VIEW, RB_REPORT, PIVOT_PROPERTY, VIEW_TYPE,
               ID_TEMPLATE, TEMPLATE, ID_PARENT_TEMPLATE_REMOTE, @hidden, 'N', RECURRENCE_TYPE,
               DAY_OF_WEEK, DAY_OF_MONTH, DAY_OF_YEAR, SENDING_START_DATE, SENDING_END_DATE, EMAIL_SUBJECT,
               EMAIL_BODY, SENDING_DATETIME, MONTH_OF_YEAR, @qapp, EMAIL_ATTACHMENT_NAME
            FROM CRU_QUERY WHERE ID_QUERY=@src",
            new { id = newId, src = sourceId, titolo = f.Titolo, descr = f.Descr, gruppo = f.Gruppo, codice = f.CodiceQuery, tipo = f.Tipo, comp = YN(f.IsCompDashboard), hidden = YN(f.Hidden), qapp = f.IdQappCommand },
            tx);
        // INSERT ... SELECT inserts nothing when the source is missing. The rollback discards the
        // transaction, so the sequence value drawn above is left unused when 0 is returned.
        if (rows == 0) { tx.Rollback(); return 0; }
        foreach (var userId in userIds.Distinct())
            conn.Execute("INSERT INTO CRU_PERMESSI (ID_QUERY, ID_UTENTE) VALUES (@id, @u)", new { id = newId, u = userId }, tx);
        tx.Commit();
        return newId;
    }

    // ── lookups ─────────────────────────────────────────────────────────────

    /// <summary>Distinct DESCR_GRUPPO across all cruscotti (blank excluded).</summary>
    public virtual List<string> Groups()
    {
        using var conn = _db.Create();
        // Both NULL and empty-string groups are excluded, so the list never offers a blank group.
        return conn.Query<string>(
            "SELECT DISTINCT DESCR_GRUPPO FROM CRU_QUERY WHERE DESCR_GRUPPO IS NOT NULL AND DESCR_GRUPPO <> '' ORDER BY DESCR_GRUPPO")
            .ToList();
    }

    /// <summary>Active users joined with reparto descrizione (for the picker).</summary>
    public virtual List<CruscottoUserDto> Users()
    {
        using var conn = _db.Create();
        return conn.Query(
            @"SELECT NU.ID_UTENTE, NU.COD_UTENTE, NU.DESCR_UTENTE, NR.DESCR_REPARTO
              FROM NGT_UTENTI NU LEFT OUTER JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU.ID_REPARTO
              WHERE ISNULL(NU.ATTIVO,'Y')='Y'
              ORDER BY NU.DESCR_UTENTE, NU.COD_UTENTE")
            .Select(r => { var x = ((IDictionary<string, object?>)r).AsDict(); return new CruscottoUserDto(
                Cols.IntOr(x, "ID_UTENTE", 0), Cols.Str(x, "COD_UTENTE"), Cols.Str(x, "DESCR_UTENTE"), Cols.Str(x, "DESCR_REPARTO")); })
            .ToList();
    }

    /// <summary>Permessi id list for one cruscotto.</summary>
    public virtual List<int> Permessi(int id)
    {
        using var conn = _db.Create();
        return conn.Query<int>("SELECT ID_UTENTE FROM CRU_PERMESSI WHERE ID_QUERY=@id", new { id }).ToList();
    }

    /// <summary>
    /// {LOCK} is a placeholder that DataVersion fills in; the same SQL serves both the locked
    /// in-transaction read and the plain read.
    /// </summary>
    private const string PermessiVersionSql =
        "SELECT ID_UTENTE FROM CRU_PERMESSI{LOCK} WHERE ID_QUERY = @id";

    /// <summary>Authorization resync: checks the expected version, then DELETE+re-INSERT of the
    /// permessi in one transaction; returns the new version read in that transaction.</summary>
    public virtual string ResyncPermessi(int id, int[] userIds, string? expectedVersion = null)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // The version is checked inside the same transaction as the rewrite, so a stale
        // expectedVersion throws before anything is deleted.
        DataVersion.Check(conn, tx, PermessiVersionSql, new { id }, expectedVersion, "Gli utenti del cruscotto sono stati modificati da un altro utente: ricarica la scheda.");
        // The ACL is replaced wholesale: an empty userIds leaves the cruscotto with no permessi
        // rows.
        conn.Execute("DELETE FROM CRU_PERMESSI WHERE ID_QUERY=@id", new { id }, tx);
        foreach (var userId in userIds.Distinct())
            conn.Execute("INSERT INTO CRU_PERMESSI (ID_QUERY, ID_UTENTE) VALUES (@id, @u)", new { id, u = userId }, tx);
        // The version is read again after the inserts and before commit, so the value returned
        // matches exactly what this call wrote.
        var version = DataVersion.Read(conn, tx, PermessiVersionSql, new { id });
        tx.Commit();
        return version;
    }

    /// <summary>The cruscotto's permessi version for anchoring resync.</summary>
    public virtual string PermessiVersion(int id) => DataVersion.Read(_db, PermessiVersionSql, new { id });

    private const string MailsenderVersionSql =
        @"
        SELECT MAILSENDER_NOTIFICATION, RECURRENCE_TYPE, DAY_OF_WEEK, DAY_OF_MONTH, DAY_OF_YEAR, MONTH_OF_YEAR,
               SENDING_START_DATE, SENDING_END_DATE, SENDING_DATETIME, EMAIL_SUBJECT, EMAIL_BODY, EMAIL_ATTACHMENT_NAME
          FROM CRU_QUERY{LOCK} WHERE ID_QUERY = @id;
        SELECT RECIPIENT_TYPE, RECIPIENT_VALUE, EMAIL, RECIPIENT_DESCRIPTION, ATTIVO, ID_USER_TO_SHOW_DATA
          FROM CRU_RECIPIENTS WHERE ID_QUERY = @id";

    // "yyyy-MM-dd". Datetime columns here are NULLABLE: a blank input must bind NULL, never DateTime.MinValue.
    private static DateTime? ParseDateOnly(string? s)
    {
        // Blank or whitespace input binds NULL, never DateTime.MinValue, because these columns are
        // nullable.
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            throw ApiException.Validation("mailsender", "Data/ora non valida");
        return dt;
    }

    // TIME target via the legacy "1900-01-01 HH:mm" convention.
    private static DateTime? ParseSendTime(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The time is parsed against the fixed date 1900-01-01, so "14:30" becomes 1900-01-01
        // 14:30 and only the time part carries meaning. Input without leading zeros, such as
        // "9:05", is rejected.
        if (!DateTime.TryParseExact("1900-01-01 " + s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            throw ApiException.Validation("mailsender", "Data/ora non valida");
        return dt;
    }

    /// <summary>Replace CRU_RECIPIENTS + update mailsender fields. Returns the mailsender_version (read
    /// from the same transaction) or null if the cruscotto is gone.</summary>
    public virtual string? UpdateMailsender(int id, CruscottoMailsenderForm f, string? expectedVersion = null)
    {
        var emailSubject = f.EmailSubject;
        // Dates are parsed before the connection is opened, so invalid input throws a validation
        // error without starting a transaction.
        var start = ParseDateOnly(f.StartDate);
        var end = ParseDateOnly(f.EndDate);
        var recTime = ParseSendTime(f.SendTime);

        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // A missing cruscotto returns null before the version check, so callers can tell "not
        // found" apart from a version conflict.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CRU_QUERY WHERE ID_QUERY=@id", new { id }, tx) == 0)
        { tx.Rollback(); return null; }
        DataVersion.Check(conn, tx, MailsenderVersionSql, new { id }, expectedVersion, "L'invio periodico del cruscotto è stato modificato da un altro utente: ricarica la scheda.");
        var n = conn.Execute(@"
            UPDATE CRU_QUERY SET
                MAILSENDER_NOTIFICATION=@enabled, RECURRENCE_TYPE=@rec, DAY_OF_WEEK=@dow, DAY_OF_MONTH=@dom,
                DAY_OF_YEAR=@doy, MONTH_OF_YEAR=@moy, SENDING_START_DATE=@start, SENDING_END_DATE=@end,
                SENDING_DATETIME=@senddt, EMAIL_SUBJECT=@subj, EMAIL_BODY=@body, EMAIL_ATTACHMENT_NAME=@att
            WHERE ID_QUERY=@id",
            new { id, enabled = YN(f.Enabled), rec = f.RecurrenceType, dow = f.DayOfWeek, dom = f.DayOfMonth, doy = f.DayOfYear,
                  moy = f.MonthOfYear, start, end, senddt = recTime, subj = emailSubject, body = f.EmailBody, att = f.AttachmentName },
            tx);
        // The row may have been deleted between the existence check and the update; n == 0 rolls
        // back instead of writing orphan recipients.
        if (n == 0) { tx.Rollback(); return null; }

        // Recipients are replaced wholesale. Each new row starts with SEND_IMMEDIATE 'N', so a
        // pending immediate send on an old recipient is dropped.
        conn.Execute("DELETE FROM CRU_RECIPIENTS WHERE ID_QUERY=@id", new { id }, tx);
        foreach (var r in f.Recipients)
        {
            conn.Execute(@"
                INSERT INTO CRU_RECIPIENTS
                  (ID_QUERY, RECIPIENT_TYPE, RECIPIENT_VALUE, EMAIL, RECIPIENT_DESCRIPTION, ATTIVO, SEND_IMMEDIATE, ID_USER_TO_SHOW_DATA)
                VALUES
                  (@id, @type, @value, @email, @descr, @attivo, 'N', @idUser)",
                new { id, type = r.Type, value = r.Value, email = r.Email, descr = r.Descrizione, attivo = YN(r.Attivo), idUser = r.IdUserToShowData },
                tx);
        }

        // Both result sets are read again in the same transaction, so the version reflects the new
        // query fields and the new recipients.
        var version = DataVersion.Read(conn, tx, MailsenderVersionSql, new { id });
        tx.Commit();
        return version;
    }

    /// <summary>The cruscotto's pre-action stamp for anchoring (query + recipients pair version).</summary>
    public virtual string MailsenderVersion(int id) => DataVersion.Read(_db, MailsenderVersionSql, new { id });

    /// <summary>Mark a single recipient SEND_IMMEDIATE=Y. Returns (rows updated, cruscotto has active email sender).</summary>
    public virtual (int Updated, bool CruscottoHasActiveSender) SetSendImmediate(int recipientId)
    {
        using var conn = _db.Create();
        // The update and the check run without a transaction. n = 0 means the recipient id does
        // not exist.
        var n = conn.Execute("UPDATE CRU_RECIPIENTS SET SEND_IMMEDIATE='Y' WHERE ID_CRUSCOTTI_RECIPIENT=@id", new { id = recipientId });
        // True only if the recipient is active and its cruscotto has MAILSENDER_NOTIFICATION =
        // 'Y'; the flag is set either way.
        var hasSender = conn.ExecuteScalar<int>(
            @"
            SELECT CASE WHEN EXISTS (
              SELECT 1 FROM CRU_RECIPIENTS r JOIN CRU_QUERY q ON q.ID_QUERY = r.ID_QUERY
              WHERE r.ID_CRUSCOTTI_RECIPIENT=@id AND q.MAILSENDER_NOTIFICATION='Y' AND r.ATTIVO='Y'
            ) THEN 1 ELSE 0 END", new { id = recipientId }) == 1;
        return (n, hasSender);
    }
}
