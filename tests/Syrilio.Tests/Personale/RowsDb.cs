using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Syrilio.Config;

namespace Syrilio.Tests;

// A database that answers each query, in order, with the given rows (one dictionary a row; a
// result with no rows answers empty) and keeps the SQL and parameters it was sent.
sealed class RowsDb(params IReadOnlyList<IDictionary<string, object?>>[] results) : IDbConnectionFactory
{
    int _next;
    // With Writes a transaction opens (and commits as a no-op); without, opening one is NoDatabase.
    public bool Writes { get; init; }
    public readonly List<(string Sql, Dictionary<string, object?> Args)> Sent = [];

    public IDbConnection Create() => new Connection(this);

    DataTable NextResult()
    {
        var rows = _next < results.Length ? results[_next++] : [];
        var t = new DataTable();
        foreach (var k in rows.SelectMany(r => r.Keys).Distinct())
            t.Columns.Add(k, rows.Select(r => r.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => v is not null)?.GetType() ?? typeof(object));
        foreach (var r in rows) t.Rows.Add(t.Columns.Cast<DataColumn>().Select(c => r.TryGetValue(c.ColumnName, out var v) ? v ?? DBNull.Value : DBNull.Value).ToArray());
        return t;
    }

    sealed class Connection(RowsDb db) : DbConnection
    {
        ConnectionState _state;
        [System.Diagnostics.CodeAnalysis.AllowNull] public override string ConnectionString { get; set; } = "rows";
        public override string Database => "rows";
        public override string DataSource => "rows";
        public override string ServerVersion => "16.0";
        public override ConnectionState State => _state;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() => _state = ConnectionState.Closed;
        public override void Open() => _state = ConnectionState.Open;
        protected override DbTransaction BeginDbTransaction(IsolationLevel il) => db.Writes ? new Tx(this) : throw new Signed.NoDatabase();
        protected override DbCommand CreateDbCommand() => new Command(db) { Connection = this };
    }

    sealed class Tx(DbConnection c) : DbTransaction
    {
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        protected override DbConnection DbConnection => c;
        public override void Commit() { }
        public override void Rollback() { }
    }

    sealed class Command(RowsDb db) : DbCommand
    {
        readonly SqlCommand _params = new();
        [System.Diagnostics.CodeAnalysis.AllowNull] public override string CommandText { get; set; } = "";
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

        DataTable Answer()
        {
            db.Sent.Add((CommandText, _params.Parameters.Cast<SqlParameter>().ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value is DBNull ? null : p.Value, StringComparer.OrdinalIgnoreCase)));
            return db.NextResult();
        }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Answer().CreateDataReader();
        public override int ExecuteNonQuery() => Answer().Rows.Count;
        public override object? ExecuteScalar() { var t = Answer(); return t.Rows.Count == 0 ? null : t.Rows[0][0]; }
    }
}
