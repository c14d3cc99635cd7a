using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cruscotti;

/// <summary>Lettura per la modifica: riga grezza da CRU_QUERY con l'hash di snapshot, più i blob di layout serviti a parte.</summary>
public partial class CruscottiRepository
{
    /// <summary>
    /// The snapshot hash is computed from exactly these columns, so adding or dropping one changes
    /// every hash and makes existing edit tokens stale.
    /// </summary>
    private const string SqlEditable = @"
        SELECT ID_QUERY, TITOLO_QUERY, DESCR_QUERY, DESCR_GRUPPO, TIPO_TYPE,
               IS_COMP_DASH_BOARD, HIDDEN, ID_QAPP_COMMAND, CODICE_QUERY, CHART_VIEW
          FROM CRU_QUERY WHERE ID_QUERY = @id";

    public virtual CruscottoEditDto? Editable(int id)
    {
        using var conn = _db.Create();
        var row = conn.Query(SqlEditable, new { id }).FirstOrDefault();
        if (row == null) return null;
        var r = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        var dto = CruscottoEditDto.FromRow(r);
        // The hash is taken from the raw row before DTO mapping, so defaults applied in FromRow do
        // not affect it.
        var hash = CruscottoSnapshot.Hash(CruscottiEditable.SnapshotOf(r));
        return dto with { SnapshotHash = hash };
    }

    private const string SqlLayoutBlobs = @"
        SELECT CAST(PIVOT_VIEW AS varchar(max))     AS PivotView,
               CAST(GRID_VIEW AS varchar(max))      AS GridView,
               CAST(CHART_VIEW AS varchar(max))     AS ChartView,
               CAST(PIVOT_PROPERTY AS varchar(max)) AS PivotProperty
          FROM CRU_QUERY WHERE ID_QUERY = @id";

    /// <summary>Le quattro colonne testuali di layout/pivot della riga. Null se la riga non esiste.</summary>
    public virtual CruscottoLayoutBlobs LayoutBlobs(int id)
    {
        using var conn = _db.Create();
        // Returns null when no row matches, despite the non-nullable return type; callers must
        // check.
        return conn.QuerySingleOrDefault<CruscottoLayoutBlobs>(SqlLayoutBlobs, new { id });
    }
}
