using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Privilegi;
using Syrilio.User;
using Xunit;

namespace Syrilio.Tests;

// A session user with NGT_PRIVILEGI rows per Kord_App ("E,I,U,D,1..5" letters), and a database that is
// not there: a job that reaches SQL throws NoDatabase, one that answers first throws its own ApiException.
static class Signed
{
    public sealed class NoDatabase() : Exception("no database");
    public sealed class NoDb : IDbConnectionFactory { public IDbConnection Create() => throw new NoDatabase(); }

    sealed class Grants(Dictionary<int, string> rows) : PrivilegiRepository(new NoDb())
    {
        protected override IReadOnlyList<IDictionary<string, object?>> LoadKordRows(int u, int kord) =>
            rows.TryGetValue(kord, out var g) ? [Row(g)] : [];

        static IDictionary<string, object?> Row(string g) => new Dictionary<string, object?>
        {
            ["PRIV_EXECUTE"] = g.Contains('E') ? "Y" : "N", ["PRIV_INSERT"] = g.Contains('I') ? "Y" : "N",
            ["PRIV_UPDATE"] = g.Contains('U') ? "Y" : "N", ["PRIV_DELETE"] = g.Contains('D') ? "Y" : "N",
            ["PRIV_PERS1"] = g.Contains('1') ? "Y" : "N", ["PRIV_PERS2"] = g.Contains('2') ? "Y" : "N",
            ["PRIV_PERS3"] = g.Contains('3') ? "Y" : "N", ["PRIV_PERS4"] = g.Contains('4') ? "Y" : "N",
            ["PRIV_PERS5"] = g.Contains('5') ? "Y" : "N",
        };
    }

    public static readonly Utente Rossi = new(5, "rossi", "Rossi", true, true, 12);

    public static CurrentUser As(int kord, string grants, Utente? user = null) =>
        As(new Dictionary<int, string> { [kord] = grants }, user);

    public static CurrentUser Nobody() => As([], null, signedIn: false);

    public static CurrentUser As(Dictionary<int, string> grants, Utente? user = null, bool signedIn = true)
    {
        var http = new DefaultHttpContext { Session = new MemorySession() };
        if (signedIn) http.Session.SetObject(CurrentUser.SessionKey, user ?? Rossi);
        return new CurrentUser(new HttpContextAccessor { HttpContext = http }, new Grants(grants));
    }

    public static ControllerContext Context() => new() { HttpContext = new DefaultHttpContext() };

    public static ApiException Fails(Action call) => Assert.Throws<ApiException>(call);

    public static void Forbidden(Action call) =>
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, Fails(call).Status);

    public static void Unauthorized(Action call) =>
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, Fails(call).Status);

    // "sql": reached the database; "403"/"401": refused; otherwise the field of the validation error.
    public static void Outcome(string outcome, Action call)
    {
        if (outcome == "sql") ReachesSql(call);
        else if (outcome == "403") Forbidden(call);
        else if (outcome == "401") Unauthorized(call);
        else Assert.Equal(outcome, Fails(call).Field);
    }

    // The call got past its checks and reached the database.
    public static void ReachesSql(Action call) => Assert.Throws<NoDatabase>(call);

    sealed class MemorySession : ISession
    {
        readonly Dictionary<string, byte[]> _v = new();
        public bool IsAvailable => true;
        public string Id => "t";
        public IEnumerable<string> Keys => _v.Keys;
        public void Clear() => _v.Clear();
        public Task CommitAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
        public void Remove(string key) => _v.Remove(key);
        public void Set(string key, byte[] value) => _v[key] = value;
        public bool TryGetValue(string key, out byte[] value) => _v.TryGetValue(key, out value!);
    }
}
