/*
 * Creates SQL Server connections from the configured connection string, which is resolved once at
 * construction, so a missing setting throws then rather than on each query.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Syrilio.Config;

public sealed class SqlConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public SqlConnectionFactory(IConfiguration cfg) =>
        _connectionString = ConnectionStringResolver.Resolve(cfg);

    public string ConnectionString => _connectionString;

    /// <summary>
    /// Each call returns a new, unopened connection that the caller must dispose.
    /// </summary>
    public IDbConnection Create() => new SqlConnection(_connectionString);
}
