/*
 * Tests whether the saved LDAP server accepts a username and password, behind a fixed token check.
 * The public GetConfiguration and TestAsync first call RequireValidToken, then hand off to
 * internal methods that skip the token. GetSavedConfiguration loads and validates the server and
 * port for both paths. TestSavedAsync checks the credentials, calls the authenticator and turns
 * its probe status into a result code with an Italian message.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Syrilio.Common;

namespace Syrilio.LdapTest;

/// <summary>
/// Code is one of SUCCESS, INVALID_CREDENTIALS, UNREACHABLE, TIMEOUT or LDAP_ERROR; Success is true
/// only for SUCCESS.
/// </summary>
public sealed record LdapTestResult(bool Success, string Code, string Message);

internal sealed record LdapProbeResult(LdapProbeStatus Status, string? Detail = null);

public sealed class LdapTestService
{
    internal const string LegacyToken = "LDAP_TEST_TOKEN_PLACEHOLDER";

    private readonly bool _enabled;
    private readonly ILdapSettingsRepository _settings;
    private readonly ILdapAuthenticator _authenticator;

    /// <summary>
    /// enabled defaults to false, and then every public call fails in RequireValidToken with not
    /// found.
    /// </summary>
    internal LdapTestService(ILdapSettingsRepository settings, ILdapAuthenticator authenticator, bool enabled = false)
    {
        _enabled = enabled;
        _settings = settings;
        _authenticator = authenticator;
    }

    public LdapTestConfiguration GetConfiguration(string token)
    {
        RequireValidToken(token);
        return GetSavedConfiguration();
    }

    internal LdapTestConfiguration GetSavedConfiguration()
    {
        var configuration = _settings.Load();
        // A missing configuration, a blank server, or a port outside 1 to 65535 (for example 0 or
        // 70000) all raise the same validation error under the "ldap" key.
        if (configuration is null
            || string.IsNullOrWhiteSpace(configuration.Server)
            || configuration.Port is < 1 or > 65535)
            throw ApiException.Validation("ldap", "Indirizzo o porta del server LDAP non configurati correttamente.");
        return configuration;
    }

    public async Task<LdapTestResult> TestAsync(LdapTestRequest request, CancellationToken cancellationToken)
    {
        RequireValidToken(request.Token);
        return await TestSavedAsync(request.Username, request.Password, cancellationToken);
    }

    internal async Task<LdapTestResult> TestSavedAsync(string? username, string? password, CancellationToken cancellationToken)
    {
        var configuration = GetSavedConfiguration();
        // The username fails when blank or whitespace, but the password fails only when empty, so
        // an all-space password is sent unchanged while the username is trimmed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            throw ApiException.Validation("credentials", "Inserisci nome utente e password.");

        var probeResult = await _authenticator.AuthenticateAsync(
            configuration.Server,
            configuration.Port,
            username.Trim(),
            password,
            cancellationToken);

        // Any status without its own arm gives LDAP_ERROR, and Detail is appended in parentheses
        // only when it is not blank.
        return probeResult.Status switch
        {
            LdapProbeStatus.Success => new(true, "SUCCESS", $"Autenticazione LDAP riuscita sul server {configuration.Server}:{configuration.Port}."),
            LdapProbeStatus.InvalidCredentials => new(false, "INVALID_CREDENTIALS", "Il server LDAP è raggiungibile, ma ha rifiutato le credenziali. Verifica utente, dominio e password."),
            LdapProbeStatus.Unreachable => new(false, "UNREACHABLE", $"Impossibile raggiungere il server LDAP {configuration.Server} sulla porta {configuration.Port}. Verifica indirizzo, porta e firewall."),
            LdapProbeStatus.Timeout => new(false, "TIMEOUT", $"Il server LDAP {configuration.Server}:{configuration.Port} non ha risposto nel tempo previsto. Controlla i valori di IP e porta."),
            _ => new(false, "LDAP_ERROR", string.IsNullOrWhiteSpace(probeResult.Detail)
                ? "Il server ha risposto, ma la negoziazione LDAP non è riuscita."
                : "Il server ha risposto, ma la negoziazione LDAP non è riuscita (" + probeResult.Detail + ").")
        };
    }

    private void RequireValidToken(string? token)
    {
        if (!_enabled)
            throw ApiException.NotFound("Risorsa non disponibile.");

        // A null token becomes an empty byte array, so it fails the length check like any wrong
        // token.
        var suppliedBytes = System.Text.Encoding.ASCII.GetBytes(token ?? "");
        var expectedBytes = System.Text.Encoding.ASCII.GetBytes(LegacyToken);
        // FixedTimeEquals takes the same time wherever the bytes differ, and a length mismatch is
        // rejected before it runs.
        if (suppliedBytes.Length != expectedBytes.Length
            || !CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes))
            // Without the token, do not disclose that this endpoint exists.
            throw ApiException.NotFound("Risorsa non disponibile.");
    }
}
