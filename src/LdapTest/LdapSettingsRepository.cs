/*
 * Reads the LDAP server and port from the first row of TAB_PARAMETRI_1 through Dapper, trimming
 * spaces from the server and converting the port to int where possible.
 */
using Dapper;
using Syrilio.Config;

namespace Syrilio.LdapTest;

public sealed class LdapSettingsRepository : ILdapSettingsRepository
{
    private readonly IDbConnectionFactory _db;

    public LdapSettingsRepository(IDbConnectionFactory db) => _db = db;

    public LdapTestConfiguration? Load()
    {
        using var connection = _db.Create();
        const string sql = @"SELECT TOP 1
    LTRIM(RTRIM(LDAP_IP_ADDRESS)) AS Server,
    TRY_CONVERT(int, LDAP_PORT) AS Port
FROM TAB_PARAMETRI_1";
        var row = connection.QuerySingleOrDefault<SettingsRow>(sql);
        // No row gives null; a null server becomes "" and a null or unconvertible port becomes 0.
        return row is null
            ? null
            : new LdapTestConfiguration(row.Server ?? "", row.Port ?? 0);
    }

    private sealed record SettingsRow(string? Server, int? Port);
}
