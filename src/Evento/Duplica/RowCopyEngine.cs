using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento.Duplica;

/// <summary>
///     Copia server-side delle righe di una tabella, riga per riga: la nuova chiave viene generata
///     dall'identity (letta con SCOPE_IDENTITY dopo l'insert) oppure presa dalla sequenza indicata.
///     La lista colonne dell'INSERT enumera le colonne fisiche senza identita/computed.
/// </summary>
public static class RowCopyEngine
{
    /// <summary>
    /// Cached per table name for the process lifetime, so schema changes after first use are not
    /// seen; access to the plain Dictionary is serialised with a lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, TableMeta> _metaCache =
        new(StringComparer.OrdinalIgnoreCase);

    private sealed record TableMeta(string PkCol, bool IsIdentity,
        IReadOnlyList<string> Insertable, IReadOnlySet<string> BinaryCols);

    private static TableMeta Meta(IDbConnection conn, IDbTransaction? tx, string table)
    {
        lock (_metaCache)
            if (_metaCache.TryGetValue(table, out var hit))
                return hit;

        var cols = conn
            .Query(@"
            SELECT c.name AS NAME, ty.name AS TYPE_NAME,
                   c.is_identity AS IS_IDENTITY, c.is_computed AS IS_COMPUTED,
                   CASE WHEN pk.column_id IS NOT NULL THEN 1 ELSE 0 END AS IS_PK
            FROM sys.columns c
              JOIN sys.tables t ON t.object_id = c.object_id
              JOIN sys.types ty ON ty.user_type_id = c.user_type_id
              OUTER APPLY (
                SELECT ic.column_id FROM sys.indexes i
                  JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                WHERE i.object_id = t.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) pk
            WHERE t.name = @table
            ORDER BY c.column_id", new { table }, tx)
            .Select(r => ((IDictionary<string, object?>)r).AsDict())
            .ToList();
        if (cols.Count == 0)
            throw new InvalidOperationException($"CopyRows: table {table} not found");

        // Assumes a single-column primary key: with a composite key only the first key column by
        // column_id is used, and a table without a primary key throws here.
        var pkCol = cols.First(c => Convert.ToInt32(c["IS_PK"]) == 1)["NAME"]!.ToString()!;
        var isIdentity = cols.Any(c => Convert.ToInt32(c["IS_PK"]) == 1 && Convert.ToInt32(c["IS_IDENTITY"]) == 1);
        // Identity and computed columns are left out because SQL Server rejects explicit values
        // for them in a plain INSERT.
        var insertable = cols.Where(c => Convert.ToInt32(c["IS_IDENTITY"]) == 0 && Convert.ToInt32(c["IS_COMPUTED"]) == 0)
            .Select(c => c["NAME"]!.ToString()!)
            .ToList();
        // Binary columns are bound as DbType.Binary so a null value is still sent with a binary
        // type instead of being inferred from a null object.
        var binaryCols = cols.Where(c =>
                c["TYPE_NAME"]?.ToString() is "binary" or "varbinary" or "image")
            .Select(c => c["NAME"]!.ToString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var meta = new TableMeta(pkCol, isIdentity, insertable, binaryCols);
        lock (_metaCache)
            _metaCache[table] = meta;
        return meta;
    }

    /// <summary>
    ///     Copia le righe che soddisfano <paramref name="whereSql" /> aggiornando le colonne di
    ///     <paramref name="overrides" />. Con PK identity la nuova chiave si legge via SCOPE_IDENTITY;
    ///     con PK non-identity si assegna <c>NextId</c> dalla sequenza <paramref name="seqName" /> in blocco
    ///     prima degli insert.
    ///     Le colonne FK in <paramref name="fkRemaps" /> vengono rimappate con la tabella data;
    ///     le colonne in <paramref name="selfRefCols" /> con la mappa old-PK&#8594;new-PK della stessa
    ///     tabella (self-reference intra-batch).
    ///     Restituisce la mappa old-PK&#8594;new-PK delle righe copiate.
    /// </summary>
    public static Dictionary<int, int> CopyRows(
        IDbConnection conn, IDbTransaction tx, string table, string? seqName,
        string whereSql, object whereArgs,
        IReadOnlyDictionary<string, object?> overrides,
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> fkRemaps,
        IReadOnlyList<string> selfRefCols)
    {
        var meta = Meta(conn, tx, table);
        var isIdentity = meta.IsIdentity;
        if (!isIdentity && seqName == null)
            throw new InvalidOperationException($"CopyRows: {table} has a non-identity PK but no sequence name");

        var selectCols = new List<string>(meta.Insertable);
        // The key is added to the SELECT only for the identity case, where it is not insertable,
        // so the old key can still be read for the map.
        if (!selectCols.Contains(meta.PkCol, StringComparer.OrdinalIgnoreCase))
            selectCols.Add(meta.PkCol);

        var sql = $"SELECT {string.Join(", ", selectCols.Select(c => "[" + c + "]"))} FROM [{table}] WHERE {whereSql}";
        var rows = conn.Query(sql, whereArgs, tx).Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();

        var map = new Dictionary<int, int>();
        if (rows.Count == 0) return map;

        // Overrides naming columns outside the insertable list, such as the identity key, are
        // dropped silently rather than failing.
        var overrideOnly = overrides
            .Where(o => meta.Insertable.Contains(o.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(o => o.Key, o => o.Value);

        // prealloca la mappa old-PK -> new-PK (path non-identity)
        var selfMaps = new Dictionary<int, int>();
        // All new keys are drawn before any insert so a row can point through a self-reference
        // column at a sibling copied later in the same batch.
        if (!isIdentity)
            foreach (var r in rows)
                selfMaps[Convert.ToInt32(r[meta.PkCol])] = Sequences.NextId(conn, tx, seqName!);

        var fkMaps = new Dictionary<string, IReadOnlyDictionary<int, int>>(fkRemaps, StringComparer.OrdinalIgnoreCase);
        // Self-reference columns override any entry of the same name in fkRemaps; on the identity
        // path selfMaps stays empty, so those columns are remapped by an update after all inserts.
        foreach (var c in selfRefCols)
            fkMaps[c] = selfMaps;

        foreach (var sourceRow in rows)
        {
            var oldPk = Convert.ToInt32(sourceRow[meta.PkCol]);
            int? newPk = isIdentity ? null : selfMaps[oldPk];

            var add = RowCopy.BuildInsert(sourceRow, meta.Insertable, meta.PkCol, newPk, overrideOnly, fkMaps);

            var parameters = new DynamicParameters();
            var colSql = new List<string>();
            var paramSql = new List<string>();
            var i = 0;
            foreach (var kv in add)
            {
                // Parameters are positional names p0, p1 and so on, so column names never need to
                // be valid parameter identifiers.
                var p = "p" + i++;
                colSql.Add("[" + kv.Key + "]");
                paramSql.Add("@" + p);
                parameters.Add(p, kv.Value, meta.BinaryCols.Contains(kv.Key) ? DbType.Binary : null);
            }
            var colList = string.Join(", ", colSql);
            var paramList = string.Join(", ", paramSql);

            if (isIdentity)
            {
                // SCOPE_IDENTITY in the same batch returns the key from this insert only, not one
                // generated by a trigger.
                var newIdRaw = conn.ExecuteScalar<int>(
                    $"INSERT INTO [{table}] ({colList}) VALUES ({paramList}); SELECT CAST(SCOPE_IDENTITY() AS int);",
                    parameters, tx);
                map[oldPk] = newIdRaw;
            }
            else
            {
                conn.Execute($"INSERT INTO [{table}] ({colList}) VALUES ({paramList})", parameters, tx);
                map[oldPk] = selfMaps[oldPk];
            }
        }

        if (isIdentity && selfRefCols.Count > 0)
            foreach (var sourceRow in rows)
                foreach (var c in selfRefCols)
                    if (sourceRow.TryGetValue(c, out var oldRef) && oldRef != null && oldRef is not DBNull
                        && map.TryGetValue(Convert.ToInt32(oldRef), out var newRef))
                        conn.Execute($"UPDATE [{table}] SET [{c}] = @newRef WHERE [{meta.PkCol}] = @id",
                            new { newRef, id = map[Convert.ToInt32(sourceRow[meta.PkCol])] }, tx);

        return map;
    }
}
