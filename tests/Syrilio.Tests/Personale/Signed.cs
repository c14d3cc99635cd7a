using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Tests.Support;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests;

// Outcomes over the shared Support helpers: a session user with privileges per Kord_App
// as letters (E,I,U,D execute/insert/update/delete, 1..5 Pers), and a FakeDb that answers each
// query with the given rows (a number for a row count).
static class Signed
{
    public static Privs Grants(Dictionary<int, string> grants)
    {
        var p = new Privs();
        foreach (var (kord, g) in grants)
            p.Grant(kord, g.Select(c => c switch { 'E' => "EXECUTE", 'I' => "INSERT", 'U' => "UPDATE", 'D' => "DELETE", _ => "PERS" + c }).ToArray());
        return p;
    }

    public static CurrentUser As(int kord, string grants) => As(new Dictionary<int, string> { [kord] = grants });
    public static CurrentUser As(Dictionary<int, string> grants) => Http.Current(Http.Context(Http.Rossi), Grants(grants));
    public static CurrentUser Nobody() => Http.Current(Http.Context());

    // A database that is not there: the first query fails as an unreachable server.
    public sealed class NoDb : Syrilio.Config.IDbConnectionFactory
    {
        public System.Data.IDbConnection Create() => new FakeDb().Create();
    }

    public static readonly IDictionary<string, object?>[] NoRows = [];

    public static FakeDb Db(params IReadOnlyList<IDictionary<string, object?>>[] results) =>
        new FakeDb().Then(results.Select(Table).ToArray());

    public static System.Data.DataTable Table(IReadOnlyList<IDictionary<string, object?>> rows)
    {
        var cols = rows.SelectMany(r => r.Keys).Distinct().ToList();
        return FakeDb.Rows(string.Join(",", cols), rows.Select(r => cols.Select(c => r.TryGetValue(c, out var v) ? v : null).ToArray()).ToArray());
    }

    public static ApiException Fails(Action call) => Assert.Throws<ApiException>(call);

    // "sql": the call got past its checks and reached the database; "403"/"401": refused;
    // otherwise the field of the validation error.
    public static void Outcome(string outcome, Action call)
    {
        if (outcome == "sql")
        {
            var e = Record.Exception(call);   // a query, or a write transaction
            Assert.True(e is NotSupportedException or InvalidOperationException { Message: "No SQL Server here." }, e?.ToString());
        }
        else if (outcome is "403" or "401") Assert.Equal(outcome == "403" ? 403 : 401, (int)Fails(call).Status);
        else Assert.Equal(outcome, Fails(call).Field);
    }
}
