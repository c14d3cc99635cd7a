/*
 * Records for LDAP server settings and token-bearing public test requests.
 */
namespace Syrilio.LdapTest;

public sealed record LdapTestConfiguration(string Server, int Port);

public sealed record LdapTestRequest(
    string Token,
    string Username,
    string Password);
