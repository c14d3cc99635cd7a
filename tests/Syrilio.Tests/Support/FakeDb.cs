/*
 * Provides in-memory test support: a connection factory that answers each command from a queue of
 * scripted results and records its SQL and bound parameters, an in-memory ISession, a privilege
 * repository fed from a dictionary, HTTP context helpers and a minimal test host. A test queues
 * results with Then and hands the factory to the code under test. It then inspects Log. Each
 * executed command takes one result in call order, so the script must follow the order in which
 * the code issues its commands. Http.Context can seed the session with a user, and Http.Current
 * wraps that context in a CurrentUser.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syrilio.Auth;
using Syrilio.Config;
using Syrilio.User;

namespace Syrilio.Tests.Support;

/// <summary>
/// Stand-in for SQL Server: each command takes the next scripted result (DataTable or DataTable[] for a
/// reader, any other value for a scalar or row count) and is logged. Like the server, a command naming
/// an unbound @parameter (not a DECLAREd variable) fails; with nothing scripted it fails as an unreachable server.
/// </summary>
public sealed class FakeDb : IDbConnectionFactory
{
    /// <summary>
    /// Next reads this queue front to back. A DataTable[] becomes a reader with several result
    /// sets, and a DataTable becomes one result set. Any other value serves as a scalar or row
    /// count. Null is a valid entry, so an exhausted queue is detected by Count, not by value.
    /// </summary>
    public readonly Queue<object?> Results = new();
    /// <summary>
    /// Each entry is added before the parameter check and the dequeue, so a command that then
    /// throws is still logged. Keys lose their leading @, lookups ignore case, and DBNull values
    /// are stored as null.
    /// </summary>
    public readonly List<(string Sql, Dictionary<string, object?> Args)> Log = new();
    /// <summary>
    /// Connections report this as their Database name; a fresh Guid per instance keeps every
    /// instance distinct.
    /// </summary>
    public readonly string Name = Guid.NewGuid().ToString("N");   // own database: schema caches start empty

    /// <summary>With Transactions a transaction opens and commits as a no-op; without, opening one fails.</summary>
    public bool Transactions { get; init; }

    /// <summary>
    /// Results are appended after any that are already queued, and the same instance is returned so
    /// calls can chain.
    /// </summary>
    public FakeDb Then(params object?[] results) { foreach (var r in results) Results.Enqueue(r); return this; }
    /// <summary>
    /// Every call returns a new closed connection that shares this instance's queue and log.
    /// </summary>
    public IDbConnection Create() => new Conn(this);

    /// <summary>A table: "A,B" names the columns, each row gives their values.</summary>
    public static DataTable Rows(string columns, params object?[][] rows)
    {
        var t = new DataTable();
        var names = columns.Split(',');
        for (var i = 0; i < names.Length; i++)
            t.Columns.Add(names[i], rows.Select(r => r[i]).FirstOrDefault(v => v is not null)?.GetType() ?? typeof(object));
        // Nulls are stored as DBNull.Value, so readers report them as database nulls.
        foreach (var r in rows) t.Rows.Add(r.Select(v => v ?? DBNull.Value).ToArray());
        return t;
    }

    /// <summary>
    /// Every Execute method runs through here: it logs the command, rejects parameters that are
    /// neither bound nor DECLAREd, and then dequeues the next result.
    /// </summary>
    private object? Next(DbCommand cmd)
    {
        var args = cmd.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value is DBNull ? null : p.Value, StringComparer.OrdinalIgnoreCase);
        Log.Add((cmd.CommandText, args));
        // A name introduced by DECLARE @x counts as defined even though no parameter is bound for
        // it.
        var declared = Regex.Matches(cmd.CommandText, @"(?i)\bDECLARE\s+@(\w+)").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The lookbehind skips @@ system names and an @ that follows a word character. For
        // example, "WHERE ID=@id" with no parameter id throws, while "@ID" bound as "@id" passes
        // because both lookups ignore case.
        foreach (Match m in Regex.Matches(cmd.CommandText, @"(?<![@\w])@(\w+)"))
            if (!args.ContainsKey(m.Groups[1].Value) && !declared.Contains(m.Groups[1].Value)) throw new InvalidOperationException($"Must declare the scalar variable \"@{m.Groups[1].Value}\".");
        // An empty queue throws instead of returning null, so a script with too few results fails.
        // With nothing queued, the first command fails as if no server were reachable.
        return Results.Count > 0 ? Results.Dequeue() : throw new InvalidOperationException("No SQL Server here.");
    }

    /// <summary>
    /// Open and Close only change State; commands created here draw from the owning instance's
    /// queue and log.
    /// </summary>
    private sealed class Conn(FakeDb db) : DbConnection
    {
        private ConnectionState _state;
        [AllowNull] public override string ConnectionString { get; set; } = "";
        public override string Database => db.Name;
        public override string DataSource => "";
        public override string ServerVersion => "16.0";
        public override ConnectionState State => _state;
        public override void ChangeDatabase(string databaseName) { }
        public override void Open() => _state = ConnectionState.Open;
        public override void Close() => _state = ConnectionState.Closed;
        /// <summary>
        /// BeginTransaction works only when Transactions is set; otherwise it throws
        /// NotSupportedException.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => db.Transactions ? new Tx(this) : throw new NotSupportedException();

        protected override DbCommand CreateDbCommand() => new Cmd(db) { Connection = this };
    }

    /// <summary>
    /// Commit and Rollback do nothing, so commands logged inside a rolled-back transaction stay in
    /// Log.
    /// </summary>
    private sealed class Tx(DbConnection c) : DbTransaction
    {
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        protected override DbConnection DbConnection => c;
        public override void Commit() { }
        public override void Rollback() { }
    }

    private sealed class Cmd(FakeDb db) : DbCommand
    {
        /// <summary>
        /// The SqlCommand is used only for its SqlParameterCollection, which is why
        /// CreateDbParameter returns SqlParameter.
        /// </summary>
        private readonly SqlCommand _params = new();
        [AllowNull] public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _params.Parameters;
        protected override DbTransaction? DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();
        /// <summary>
        /// A scripted number becomes the affected-row count and null gives 0. A value that Convert
        /// cannot turn into an int throws.
        /// </summary>
        public override int ExecuteNonQuery() => Convert.ToInt32(db.Next(this));
        /// <summary>
        /// A table yields its first cell, or null when it has no rows. A scripted null becomes
        /// DBNull.Value, as ADO.NET returns for a NULL first column.
        /// </summary>
        public override object? ExecuteScalar() => db.Next(this) switch
        {
            DataTable t => t.Rows.Count == 0 ? null : t.Rows[0][0],
            var v => v ?? DBNull.Value,
        };
        /// <summary>
        /// A DataTable[] gives one result set per table for NextResult, and null gives an empty
        /// reader. Any other value is wrapped as a one-row table with the single column V.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => db.Next(this) switch
        {
            DataTable[] ts => new DataTableReader(ts),
            DataTable t => t.CreateDataReader(),
            null => new DataTable().CreateDataReader(),
            var v => Rows("V", [v]).CreateDataReader(),
        };
    }
}

/// <summary>
/// Session values live in a dictionary for one context. Load and Commit complete at once, and Set
/// replaces any earlier value under the same key.
/// </summary>
public sealed class MemorySession : ISession
{
    private readonly Dictionary<string, byte[]> _values = new();
    public bool IsAvailable => true;
    public string Id => "test";
    public IEnumerable<string> Keys => _values.Keys;
    public void Clear() => _values.Clear();
    public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Remove(string key) => _values.Remove(key);
    public void Set(string key, byte[] value) => _values[key] = value;
    public bool TryGetValue(string key, [NotNullWhen(true)] out byte[]? value) => _values.TryGetValue(key, out value);
}

/// <summary>NGT_PRIVILEGI rows per KORD_APP, e.g. Grant(14, "EXECUTE", "PERS1").</summary>
public sealed class Privs() : Syrilio.Privilegi.PrivilegiRepository(new FakeDb())
{
    /// <summary>
    /// Rows per kordApp, kept in Grant order.
    /// </summary>
    private readonly Dictionary<int, List<IDictionary<string, object?>>> _rows = new();
    /// <summary>
    /// Every kordApp passed to LoadKordRows, in call order and with repeats.
    /// </summary>
    public readonly List<int> Loaded = new();
    public Privs Grant(int kord, params string[] flags)
    {
        if (!_rows.TryGetValue(kord, out var list)) _rows[kord] = list = new();
        // Grant(14, "EXECUTE", "PERS1") adds one row mapping PRIV_EXECUTE and PRIV_PERS1 to "Y". A
        // flag repeated within one call makes ToDictionary throw.
        list.Add(flags.ToDictionary(f => "PRIV_" + f, _ => (object?)"Y"));
        return this;
    }
    /// <summary>
    /// The user id is ignored, so every user sees the same grants, and an unknown kordApp yields no
    /// rows.
    /// </summary>
    protected override IReadOnlyList<IDictionary<string, object?>> LoadKordRows(int idUtente, int kordApp)
    {
        Loaded.Add(kordApp);
        return _rows.TryGetValue(kordApp, out var l) ? l : [];
    }
}

public static class Http
{
    public static readonly Utente Rossi = new(5, "rossi", "Rossi", true, true, 12);

    public static DefaultHttpContext Context(Utente? user = null, string path = "/")
    {
        // Each context gets its own MemorySession, so no session state carries over between
        // contexts.
        var ctx = new DefaultHttpContext { Session = new MemorySession() };
        ctx.Request.Path = path;
        // The user is stored under CurrentUser.SessionKey only when one is given; otherwise the
        // session starts empty.
        if (user is not null) ctx.Session.SetObject(CurrentUser.SessionKey, user);
        return ctx;
    }

    /// <summary>
    /// Without privs, a Privs with no grants is used.
    /// </summary>
    public static CurrentUser Current(HttpContext ctx, Privs? privs = null) =>
        new(new HttpContextAccessor { HttpContext = ctx }, privs ?? new Privs());

    /// <summary>The fields of a request body that the program's model validation refuses with 400.</summary>
    public static string[] RefusedFields(object body)
    {
        // The whole application is built here only to obtain its registered model validator, and
        // it is disposed when the method returns.
        using var app = new SyrilioAppFactory();
        var action = new ActionContext { HttpContext = new DefaultHttpContext { RequestServices = app.Services } };
        // With an empty prefix, the keys left in ModelState are the field paths that failed
        // validation.
        app.Services.GetRequiredService<IObjectModelValidator>().Validate(action, null, "", body);
        return action.ModelState.Keys.ToArray();
    }
}

/// <summary>A tiny in-memory host with the given services and pipeline.</summary>
public static class TestApp
{
    /// <summary>
    /// AddRouting is registered before the caller's services. The host is started before returning,
    /// and its client talks to it in memory.
    /// </summary>
    public static async Task<(IHost Host, HttpClient Client)> Start(Action<IServiceCollection> services, Action<IApplicationBuilder> app)
    {
        var host = await new HostBuilder()
            .ConfigureWebHost(w => w.UseTestServer().ConfigureServices(s => { s.AddRouting(); services(s); }).Configure(app))
            .StartAsync();
        return (host, host.GetTestClient());
    }
}
