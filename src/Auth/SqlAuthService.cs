/*
 * Checks a username and password by opening a one-off SQL Server connection with them, built from
 * the application's base connection string. An opened connection means the credentials are
 * accepted, a recognised login-rejection error means they are refused, and any other failure
 * propagates to the caller.
 */
using Microsoft.Data.SqlClient;

namespace Syrilio.Auth;

/// <summary>
/// Autenticazione con la password di SQL Server: la verifica la fa SQL Server stesso, aprendo una
/// connessione di prova con le credenziali fornite.
/// </summary>
public class SqlAuthService
{
    private readonly string _saConnectionString;

    public SqlAuthService(string saConnectionString) => _saConnectionString = saConnectionString;

    /// <summary>
    /// Stringa di connessione di prova: gli stessi parametri della stringa di base, con l'utente e la
    /// password forniti al posto di quelli dell'applicazione.
    /// </summary>
    public static string BuildProbeConnectionString(string saConnectionString, string username, string? password)
    {
        // ConnectTimeout of 5 limits how long a login can wait on an unresponsive server before
        // the exception propagates.
        var b = new SqlConnectionStringBuilder(saConnectionString)
        {
            UserID = username,
            Password = password,
            IntegratedSecurity = false,
            Pooling = false,   // una connessione a verificarla, mai da tenere in piscina
            ConnectTimeout = 5
        };
        return b.ConnectionString;
    }

    public virtual bool Authenticate(string username, string password)
    {
        // A blank username or a null password is refused without contacting the server.
        if (string.IsNullOrWhiteSpace(username) || password is null) return false;

        var b = BuildProbeConnectionString(_saConnectionString, username, password);

        // The connection is disposed at the end of the try, so the probe never outlives the check.
        try { using var _ = new SqlConnection(b); _.Open(); return true; }
        catch (SqlException e) when (IsLoginRejected(e)) { return false; }
        // Il resto è l'infrastruttura che non risponde: propagato, così POST /auth/login è un 500
        // leggibile e non un 401 che darebbe a un utente la colpa di un server spento.
    }

    /// <summary>
    /// Only these five error numbers count as a refused login.
    /// </summary>
    private static bool IsLoginRejected(SqlException e)
        => e.Number is 4060   // database non accessibile a questo login
           or 18452
           or 18456           // credenziali non valide
           or 40531
           or 40615;          // indirizzo IP del client non consentito
}
