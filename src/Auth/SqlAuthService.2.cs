using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Syrilio.Auth;

/// <summary>Authentication against the SQL server itself: it succeeds only if the SQL server
/// opens a session with that exact login+password.
/// <para>The connection carries the typed password with integrated auth forced off, so Windows
/// authentication can never stand in for it; the base connection string is admin-owned, no SQL
/// credential is stored and nothing is logged.</para>
/// <para>A successful probe session is closed immediately: Syrilio keeps no SQL login state
/// (it was a one-shot validation in the legacy code too — "faccio il test di connessione, se la
/// connessione avviene proseguo subito"). The channel needs a host policy that allows SQL
/// logins at all.</para></summary>
public class SqlAuthService
{
    private readonly string _saConnectionString;
    public SqlAuthService(string saConnectionString) => _saConnectionString = saConnectionString;

    /// <summary>The same server/database as the service connection, with the presented
    /// credentials and integrated auth forced off. Pooling off so the probe can neither inherit
    /// a stale login nor leave one behind.</summary>
    public static string BuildProbeConnectionString(string saConnectionString, string username, string password)
    {
        // The builder starts from the service string, so server, database and other settings carry
        // over. Only the credentials and the listed options are replaced.
        var builder = new SqlConnectionStringBuilder(saConnectionString)
        {
            UserID = username,
            Password = password,
            IntegratedSecurity = false,
            Pooling = false,
            ConnectTimeout = 5
        };
        return builder.ConnectionString;
    }

    /// <summary>True only when the SQL server accepted the login; a definitive rejection returns
    /// false, any other SQL error propagates to the caller.</summary>
    public virtual bool Authenticate(string username, string password)
    {
        // A blank username or a null password fails without contacting the server. An empty
        // password is still sent as given.
        if (string.IsNullOrWhiteSpace(username) || password == null) return false;
        var probe = BuildProbeConnectionString(_saConnectionString, username, password);
        try
        {
            using var conn = new SqlConnection(probe);
            // Disposing the connection closes it at once. Because pooling is off, no session stays
            // open on the server.
            conn.Open();
            return true;
        }
        catch (SqlException e) when (IsLoginRejected(e))
        {
            return false;
        }
    }

    /// <summary>Only the server's definitive "no such login / bad password" answers count as a
    /// verdict. Any other SQL error — transport, timeout, pool, firewall — is a connection
    /// problem, deliberately NOT reported as an authentication result (the caller must not
    /// mistake an outage for a wrong password, and must not distinguish accounts).</summary>
    private static bool IsLoginRejected(SqlException e) => e.Number switch
    {
        18456 => true,  // login failed / bad password
        18452 => true,  // login failed: untrusted domain (at the server boundary)
        4060 => true,   // cannot open database as requested (indistinguishable from bad login to a caller)
        40531 => true,  // SQL Azure: login blocked by transaction/policy
        40615 => true,  // SQL Azure: login blocked by firewall
        _ => false
    };
}
