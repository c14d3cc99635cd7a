using System.Data;
using Dapper;

namespace Syrilio.Progetti;

public partial class ProgettoDeleteRepository
{
    /// <summary>Whether the project exists.</summary>
    public virtual bool Exists(IDbConnection conn, int idProgetto) =>
        conn.ExecuteScalar<int>("SELECT COUNT(*) FROM PRG_PROGETTI WHERE ID_PROGETTO = @idProgetto", new { idProgetto }) > 0;

    /// <summary>Whether other projects hang under this one (ID_PROGETTO_PADRE).</summary>
    public virtual bool HasChildren(IDbConnection conn, int idProgetto) =>
        conn.ExecuteScalar<int>("SELECT COUNT(*) FROM PRG_PROGETTI WHERE ID_PROGETTO_PADRE = @idProgetto", new { idProgetto }) > 0;
}
