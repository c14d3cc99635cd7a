/*
 * Writes one audit row for each document open into SW9_DOCUMENT_LOG. Record writes only for origin
 * 0, always as read-only. RecordOpen builds the parameter record with Row, runs the insert on a
 * new connection, and returns the new identity. Any database failure is logged and gives null, so
 * the caller can go on opening the file.
 */
using Dapper;
using Syrilio.Config;
using Syrilio.User;

namespace Syrilio.Messaggi;

/// <summary>
/// Records the opening of message document attachments in <c>SW9_DOCUMENT_LOG</c>
/// (ID_ORIGINE 0).
/// </summary>
public class MessageDocumentReadLog
{
    /// <summary>
    /// ACCESS_OP is stored as text: "-1" for read-only and "0" for read-write.
    /// </summary>
    private const string ReadOnly = "-1";
    private const string ReadWrite = "0";
    private const string ProgramName = "SyrilioWeb";

    // Longest PGM_NAME/DB_USER value written.
    private const int MaxText = 100;

    /// <summary>
    /// Dapper binds @-parameters by name from LogRow's properties. WIN_USER and COMPUTER_NAME are
    /// left NULL, the date comes from the SQL Server clock, and SCOPE_IDENTITY returns this row's
    /// identity cast to int.
    /// </summary>
    private const string InsertSql = """
INSERT INTO SW9_DOCUMENT_LOG (ID_FILE, ID_UTENTE, ID_ORIGINE, PGM_NAME, WIN_USER, DB_USER, COMPUTER_NAME, ACCESS_DATE, ACCESS_OP) VALUES (@IdFile, @IdUtente, 0, @PgmName, NULL, @DbUser, NULL, GETDATE(), @AccessOp); SELECT CAST(SCOPE_IDENTITY() AS int)
""";

    private readonly IDbConnectionFactory _db;
    private readonly ILogger<MessageDocumentReadLog> _log;

    /// <summary>Whether documents of the given <c>ID_ORIGINE_DOC</c> are logged.</summary>
    public static bool Logs(int idOrigineDoc) => idOrigineDoc == 0;

    /// <summary>Builds the insert payload before touching the database.</summary>
    public static LogRow Row(int idFile, Syrilio.User.Utente user, bool readOnly = true)
        => new(idFile, user.Id, ProgramName, Cut(user.CodUtente), readOnly ? ReadOnly : ReadWrite);

    /// <summary>
    /// Values over 100 characters are truncated; null passes through unchanged.
    /// </summary>
    private static string? Cut(string? s) => s is not null && s.Length > MaxText ? s[..MaxText] : s;

    public MessageDocumentReadLog(IDbConnectionFactory db, ILogger<MessageDocumentReadLog> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Writes the read-only audit row when the document's origin is logged, returning its id.
    /// </summary>
    public virtual int? Record(int idFile, int idOrigineDoc, Syrilio.User.Utente user)
        => Logs(idOrigineDoc) ? RecordOpen(idFile, user, true) : null;

    /// <summary>
    /// Writes the audit row for an opened file, returning its id, or null when the insert failed.
    /// </summary>
    public virtual int? RecordOpen(int idFile, Syrilio.User.Utente user, bool readOnly)
    {
        // The row is built outside the try so that the warning can log its values.
        var row = Row(idFile, user, readOnly);
        try
        {
            // The using declaration disposes the connection when the try block exits, including
            // when it exits by an exception.
            using var cn = _db.Create();
            return cn.ExecuteScalar<int>(InsertSql, row);
        }
        catch (Exception ex)
        {
            // Auditing must not block opening a file.
            _log.LogWarning(ex, "SW9_DOCUMENT_LOG: open of file {IdFile} by {User} not recorded", row.IdFile, row.DbUser);
            return null;
        }
    }

    /// <summary>The insert parameters.</summary>
    public sealed record LogRow(
        int IdFile,
        int IdUtente,
        string PgmName,
        string? DbUser,
        string AccessOp);
}
