using System.Data.Common;
using System.Net;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Auth;

/// <summary>Web access log (the billing trail): one row per login and per logout in
/// SW9_ACCESS_LOG, after the legacy `Login.aspx.cs` `WriteLogDB()`.
/// <para><b>Row content:</b> DB_USER = the typed login code; OP_TYPE = `'O'` opened / `'C'` closed.
/// WIN_USER and COMPUTER_NAME stay NULL unless <see cref="WritesClientIdentity"/> is on; then
/// WIN_USER is `'WebUser'` and COMPUTER_NAME the client identity (see <see cref="Row"/>).</para>
/// <para><b>IDs</b> come from `NE9N_ACCESS_LOG` via <see cref="Sequences"/>, drawn and used in
/// one transaction.</para>
/// <para><b>Failure policy</b>: logging never blocks access. A failed insert is logged and
/// swallowed.</para></summary>
public class WebAccessLog
{
    /// <summary>Fixed literals only — never derived from request input.</summary>
    public const string Opened = "O";
    public const string Closed = "C";
    public const string Sequence = "NE9N_ACCESS_LOG";

    /// <summary>Off: rows carry no client identity.</summary>
    public static readonly bool WritesClientIdentity = false;

    // SW9_ACCESS_LOG.WIN_USER..OP_TYPE are nvarchar(50) (Microsoft: max 50 chars) — never longer.
    private const int MaxText = 50;

    private readonly IDbConnectionFactory _db;
    private readonly ILogger<WebAccessLog> _log;

    /// <summary>The derived-identity rule for when <see cref="WritesClientIdentity"/> turns on:
    /// loopback clients are recorded as the server's own name when one is given; every other
    /// client keeps its IP, and no client at all is recorded as `WebPC`. Pure, so the rule is
    /// testable without a database.</summary>
    public static LogRow Row(string opType, string codUtente, IPAddress? client, bool clientIdentity,
        string? serverName = null)
    {
        // With identity off, only the login code and the operation type are stored, and the client
        // address is never looked at.
        if (!clientIdentity) return new LogRow(null, Cut(codUtente), null, opType);
        var ip = client?.IsIPv4MappedToIPv6 == true ? client.MapToIPv4() : client;
        var identity = ip == null ? null
            : IPAddress.IsLoopback(ip) && !string.IsNullOrWhiteSpace(serverName) ? serverName
            : ip.ToString();
        // Values are cut to 50 characters, so a 60-character code keeps only its first 50. With no
        // client address the stored value is "WebPC".
        return new LogRow("WebUser", Cut(codUtente), Cut(identity) ?? "WebPC", opType);
    }

    /// <summary>
    /// Cut returns null for null and leaves strings of 50 characters or fewer unchanged.
    /// </summary>
    private static string? Cut(string? s) => s is { Length: > MaxText } ? s[..MaxText] : s;

    public WebAccessLog(IDbConnectionFactory db, ILogger<WebAccessLog> log)
    {
        _db = db;
        _log = log;
    }

    public virtual void Record(string opType, string codUtente, IPAddress? client)
    {
        var row = Row(opType, codUtente, client, WritesClientIdentity, Environment.MachineName);
        try
        {
            using var conn = _db.Create();
            conn.Open();
            // The id is drawn and used inside one transaction. If the insert fails, the
            // transaction is rolled back when it is disposed.
            using var tx = conn.BeginTransaction();
            var id = Sequences.NextId(conn, tx, Sequence);
            conn.Execute(InsertSql, new { Id = id, row.WinUser, row.DbUser, row.ComputerName, row.OpType }, tx);
            tx.Commit();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "SW9_ACCESS_LOG: access {OpType} of {User} not recorded", row.OpType, row.DbUser);
        }
    }

    /// <summary>GETDATE() is the session's own clock (billing: real timestamp, not a parameter).</summary>
    public const string InsertSql =
        "INSERT INTO SW9_ACCESS_LOG (ID_ACCESS_LOG, WIN_USER, DB_USER, COMPUTER_NAME, ACCESS_DATE, OP_TYPE) " +
        "VALUES (@Id, @WinUser, @DbUser, @ComputerName, GETDATE(), @OpType)";

    public sealed record LogRow(string? WinUser, string? DbUser, string? ComputerName, string OpType);
}
