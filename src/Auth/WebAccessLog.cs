/*
 * Writes one row per session opening or closing to the access-log table, numbered from a database
 * sequence. Row is a pure step that shapes and truncates the values. Record wraps the sequence
 * read and the insert in one transaction and logs any failure as a warning instead of throwing.
 */
using System.Net;
using Dapper;
using Microsoft.Extensions.Logging;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Auth;

/// <summary>
/// SW9_ACCESS_LOG, il log degli accessi: 'O' all'apertura e 'C' alla chiusura della sessione.
/// La scrittura è best-effort: un errore viene solo registrato nel log e non ferma l'accesso.
/// </summary>
public class WebAccessLog
{
    public const string Opened = "O";
    public const string Closed = "C";
    public const string Sequence = "NE9N_ACCESS_LOG";
    /// <summary>
    /// Cut applies this limit to the user code and the computer name.
    /// </summary>
    private const int MaxText = 50;   // CHAR(50)

    public const string InsertSql =
        "INSERT INTO SW9_ACCESS_LOG (ID_ACCESS_LOG, WIN_USER, DB_USER, COMPUTER_NAME, ACCESS_DATE, OP_TYPE) " +
        "VALUES (@Id, @WinUser, @DbUser, @ComputerName, GETDATE(), @OpType)";

    /// <summary>
    /// La riga da scrivere. Senza identità del client restano vuoti WinUser e ComputerName; con
    /// l'identità, ComputerName è l'indirizzo del client, o il nome del server se il client è locale.
    /// </summary>
    public static LogRow Row(string opType, string? codUtente, IPAddress? client, bool clientIdentity, string? serverName = null)
    {
        if (!clientIdentity) return new LogRow(null, Cut(codUtente), null, opType);

        var address = client?.IsIPv4MappedToIPv6 == true ? client.MapToIPv4() : client;
        // A loopback client is replaced by the server name when one is given. With no client
        // address, the computer name falls back to WebPC.
        var computer = address is null
            ? null
            : IPAddress.IsLoopback(address) && !string.IsNullOrWhiteSpace(serverName) ? serverName : address.ToString();
        return new LogRow(
            "WebUser",
            Cut(codUtente),
            Cut(computer) ?? "WebPC",
            opType);
    }

    public static readonly bool WritesClientIdentity;

    private readonly IDbConnectionFactory _db;
    private readonly ILogger<WebAccessLog> _log;

    public WebAccessLog(IDbConnectionFactory db, ILogger<WebAccessLog> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>Scrive la riga in una transazione con l'id preso dalla sequenza.</summary>
    public virtual void Record(string opType, string? codUtente, IPAddress? client)
    {
        // The row is built before the try, so the warning can name the operation and user even
        // when the connection fails.
        var row = Row(opType, codUtente, client, WritesClientIdentity, Environment.MachineName);
        try
        {
            using var conn = _db.Create();
            conn.Open();
            // The id and the insert share the transaction; if either throws, disposing the
            // uncommitted transaction rolls it back.
            using var tx = conn.BeginTransaction();
            var id = Sequences.NextId(conn, tx, Sequence);
            conn.Execute(InsertSql, new { Id = id, row.WinUser, row.DbUser, row.ComputerName, row.OpType }, tx);
            tx.Commit();
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "SW9_ACCESS_LOG: access {OpType} of {User} not recorded", row.OpType, row.DbUser);
        }
    }

    /// <summary>Tronca ai 50 caratteri della colonna.</summary>
    private static string? Cut(string? s) => s is not null && s.Length > MaxText ? s[..MaxText] : s;

    /// <summary>La riga scritta in SW9_ACCESS_LOG.</summary>
    public sealed record LogRow(string? WinUser, string? DbUser, string? ComputerName, string OpType);
}
