/*
 * LDAP test contracts: loading the settings, a cancellable credential probe against a server and
 * port, and the five statuses that probe can report.
 */
namespace Syrilio.LdapTest;

internal interface ILdapAuthenticator
{
    Task<LdapProbeResult> AuthenticateAsync(string server, int port, string username, string password,
        CancellationToken cancellationToken);
}

public interface ILdapSettingsRepository
{
    LdapTestConfiguration Load();
}

internal enum LdapProbeStatus
{
    Success,
    InvalidCredentials,
    Unreachable,
    Timeout,
    ProtocolError,
}
