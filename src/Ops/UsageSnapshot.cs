using System.Text.Json.Serialization;

namespace Syrilio.Ops
{
    /// <summary>
    /// Snapshot of usage indicators.
    /// </summary>
    public sealed record UsageSnapshot(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
        [property: JsonPropertyName("online_web_users")] int OnlineWebUsers,
        [property: JsonPropertyName("online_light_users")] int OnlineLightUsers,
        [property: JsonPropertyName("logins_24h")] int Logins24h,
        [property: JsonPropertyName("distinct_users_24h")] int DistinctUsers24h,
        [property: JsonPropertyName("login_failures_24h")] int LoginFailures24h,
        [property: JsonPropertyName("server_errors_24h")] int ServerErrors24h,
        [property: JsonPropertyName("last_server_error")] ServerErrorSample? LastServerError);
}
