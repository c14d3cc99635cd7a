/*
 * Sets four-second connect and seven-second bind time limits for the LDAP authenticator.
 */
namespace Syrilio.LdapTest;

internal sealed partial class LdapAuthenticator : ILdapAuthenticator
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan BindTimeout = TimeSpan.FromSeconds(7);
}
