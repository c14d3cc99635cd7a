using Microsoft.AspNetCore.Http;
using Syrilio.Auth;
using Syrilio.User;

namespace Syrilio.OpenModule
{
    /// <summary>One-shot login token used by the open-module launch.</summary>
    /// <param name="TimeStamp">Creation time of the token.</param>
    public sealed record LoginToken(int IdToken, int IdUtente, string Value, DateTime TimeStamp, bool Consumed)
    {
        /// <summary>
        /// Valid while unconsumed and aged within ttl; up to skew into the future is tolerated, so
        /// with skew 30s a timestamp 20s ahead passes.
        /// </summary>
        public bool IsValidAt(DateTime now, TimeSpan ttl, TimeSpan skew)
        {
            if (Consumed)
            {
                return false;
            }
            var age= now - TimeStamp;
            return age <= ttl && age >= -skew;
        }
    }
}
