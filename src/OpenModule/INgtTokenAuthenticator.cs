/*
 * Authenticates a token value against the database clock, using a ttl and a skew, and returns a
 * nullable int.
 */
namespace Syrilio.OpenModule;

public interface INgtTokenAuthenticator
{
    int? AuthenticateUsingDatabaseClock(string value, TimeSpan ttl, TimeSpan skew);
}
