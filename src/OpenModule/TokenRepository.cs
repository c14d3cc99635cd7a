using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.OpenModule;

/// <summary>
/// NGT_TOKENS access — the same single-use carrier the classic KORD login uses to move a user between
/// apps (login.aspx: sets TOKENS, sends the GUID, the target validates then marks it consumed). A
/// string primary key; a token row is a credential handoff, not a record.
/// </summary>
public sealed class TokenRepository(IDbConnectionFactory db) : INgtTokenAuthenticator
{
    /// <summary>
    /// GETDATE() is read in the same query so the validity check uses the server clock of the row's
    /// own timestamp source.
    /// </summary>
    private const string FindByValueWithDatabaseClockSql =
        "SELECT ID_TOKEN, ID_UTENTE, VALUE, TIME_STAMP, CONSUMED, GETDATE() AS DB_NOW FROM NGT_TOKENS WHERE VALUE = @value";

    // Consume and report success in one statement: the write is the gate, so two requests racing on
    // the same value can't both pass.
    private const string ConsumeSql =
        "UPDATE NGT_TOKENS SET CONSUMED = 'Y' WHERE VALUE = @value AND CONSUMED = 'N'";

    public int? AuthenticateUsingDatabaseClock(string value, TimeSpan ttl, TimeSpan skew)
    {
        using var conn = db.Create();
        var dynamicRow = conn.Query(FindByValueWithDatabaseClockSql, new { value }).FirstOrDefault();
        if (dynamicRow is null) return null;

        // Dapper's dynamic row exposes the selected columns plus the database clock we need.
        var row = DapperExtensions.AsDict((IDictionary<string, object>)dynamicRow);
        var token = FromRow(row);

        var databaseNow = row.TryGetValue("DB_NOW", out var now) && now is DateTime d
            ? d
            : (DateTime?)null;
        // With no database time the token can't be checked, so it is rejected rather than trusted.
        if (databaseNow is null) return null;
        if (!token.IsValidAt(databaseNow.Value, ttl, skew)) return null;

        // Validity is checked before consuming, so an expired token is left unconsumed; a second
        // request that lost the race updates zero rows and gets null.
        return conn.Execute(ConsumeSql, new { value }) == 1 ? token.IdUtente : null;
    }

    private static LoginToken FromRow(IDictionary<string, object> r) => new(
        IdToken: Cols.IntOr(r, "ID_TOKEN"),
        IdUtente: Cols.IntOr(r, "ID_UTENTE"),
        Value: Cols.Str(r, "VALUE") ?? "",
        TimeStamp: r.TryGetValue("TIME_STAMP", out var ts) && ts is DateTime t ? t : default,
        Consumed: Cols.IsY(r, "CONSUMED"));
}
