/*
 * Reads and writes the rows behind any catalog section on SQL Server. It reads a table's columns
 * from INFORMATION_SCHEMA and builds SELECT, INSERT, UPDATE and DELETE text from bracketed column
 * names, while request values travel as Dapper parameters. Load turns the schema into grid column
 * descriptions, appends computed columns from the Projections map and stamps each row with a
 * version; Update recomputes that version on the locked stored row to detect concurrent edits.
 * Request values arrive as JsonElement maps and are converted to CLR values first. Insert and
 * Update each run in their own transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>
/// Generic load and write of a catalog section: one table, its key columns, scope and filter.
/// Column names come from the table's own schema; values always travel as parameters.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>
    /// Holds one row of the INFORMATION_SCHEMA query below. Property names match the column
    /// aliases, so Dapper maps them by name.
    /// </summary>
    private sealed record SchemaColumn(string Name, string SqlType, bool Nullable, bool Identity, bool HasDefault, int? MaxLength, int? Precision, int? Scale);

    /// <summary>
    /// Matches on table name only, with no schema filter, and returns columns in ordinal order.
    /// Insert and Update pass their transaction because SqlClient rejects commands without it on a
    /// connection with a pending local transaction.
    /// </summary>
    private static List<SchemaColumn> Schema(IDbConnection c, string table, IDbTransaction? tx = null)
        => c.Query<SchemaColumn>(sql: """
            SELECT C.COLUMN_NAME Name, C.DATA_TYPE SqlType, CAST(CASE WHEN C.IS_NULLABLE='YES' THEN 1 ELSE 0 END AS bit) Nullable,
            CAST(COLUMNPROPERTY(OBJECT_ID(C.TABLE_SCHEMA+'.'+C.TABLE_NAME),C.COLUMN_NAME,'IsIdentity') AS bit) [Identity],
            CAST(CASE WHEN C.COLUMN_DEFAULT IS NULL THEN 0 ELSE 1 END AS bit) HasDefault,
            C.CHARACTER_MAXIMUM_LENGTH MaxLength, CAST(C.NUMERIC_PRECISION AS int) Precision, C.NUMERIC_SCALE Scale
            FROM INFORMATION_SCHEMA.COLUMNS C WHERE C.TABLE_NAME=@table ORDER BY C.ORDINAL_POSITION
            """, param: new { table }, tx).ToList();

    /// <summary>
    /// Integers that fit Int64 become long and other numbers become decimal (3 gives 3L, 2.5 gives
    /// 2.5m). Strings stay strings, and objects or arrays are kept as their raw JSON text.
    /// </summary>
    private static object? Clr(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.String => e.GetString(),
        _ => e.GetRawText()
    };

    /// <summary>
    /// Keys compare case-insensitively, so a value sent as id_utente matches the schema column
    /// ID_UTENTE in Insert and Update. A null map gives an empty dictionary. Two keys differing
    /// only by case make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> Clr(IReadOnlyDictionary<string, JsonElement>? values)
        => values is null ? new(StringComparer.OrdinalIgnoreCase)
            : values.ToDictionary(kv => kv.Key, kv => Clr(kv.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Quotes an identifier for T-SQL by doubling each closing bracket, so a]b becomes [a]]b].
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>Scope, null filter and filter of a section as a WHERE clause on alias T.</summary>
    private static string Where(OpzioniCatalog.Section s, DynamicParameters p)
    {
        // Conditions are joined with AND. Their parameters go into the caller's DynamicParameters,
        // so the returned text and its values stay paired.
        var parts = new List<string>();
        // Scope applies only when both column and value are set. Without a parent table the scope
        // column is on the row itself. With one, a row qualifies when the parent row it references
        // through ScopeForeignKey and ScopeParentKey holds the scope value.
        if (s.ScopeColumn is not null && s.ScopeValue is not null)
        {
            p.Add("scopeValue", s.ScopeValue);
            parts.Add(s.ScopeParentTable is null
                ? $"T.{Bracket(s.ScopeColumn)}=@scopeValue"
                : $"EXISTS(SELECT 1 FROM {Bracket(s.ScopeParentTable)} P WHERE P.{Bracket(s.ScopeParentKey!)}=T.{Bracket(s.ScopeForeignKey!)} AND P.{Bracket(s.ScopeColumn)}=@scopeValue)");
        }
        // NullFilterColumn keeps only rows where that column is NULL.
        if (s.NullFilterColumn is not null) parts.Add($"T.{Bracket(s.NullFilterColumn)} IS NULL");
        // The catalog's filters may name the table itself (EVA_CLASSI_EVENTO.HIDDEN); here it is aliased T.
        if (!string.IsNullOrWhiteSpace(s.FilterSql)) parts.Add("(" + System.Text.RegularExpressions.Regex.Replace(s.FilterSql, $@"\b{s.Table}\.", "T.") + ")");
        // With no conditions no WHERE is emitted, so Load and DeleteAll then cover the whole
        // table.
        return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
    }

    /// <summary>
    /// Passes the row as a one-element collection to DataVersion.Of. The section-aware overload
    /// picks which columns reach it.
    /// </summary>
    private static string RowVersion(IDictionary<string, object?> row) => DataVersion.Of([row]);

    /// <summary>A grid row's version: its shown table columns only, so Load and Update compare the same values.</summary>
    private static string RowVersion(OpzioniCatalog.Section section, IDictionary<string, object?> row)
        => RowVersion(row.Where(kv => Shown(section, kv.Key) && !(section.ProjectedColumns ?? []).Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

    /// <summary>The table columns a section's grid reads (and its row version covers): all but the hidden ones, keys always.</summary>
    private static bool Shown(OpzioniCatalog.Section section, string column)
        => !(section.HiddenColumns ?? []).Contains(column, StringComparer.OrdinalIgnoreCase) || section.KeyColumns.Contains(column, StringComparer.OrdinalIgnoreCase);

    /// <summary>The computed columns a grid adds (the catalog's ProjectedColumns), by table and name, on alias T.</summary>
    private static readonly Dictionary<(string Table, string Column), string> Projections = new()
    {
        [("NGT_UTENTI", "DESCR_REPARTO")] = "(SELECT R.DESCR_REPARTO FROM NGT_REPARTI R WHERE R.ID_REPARTO=T.ID_REPARTO)",
        [("DOC_LISTE_DISTRIB_TESTATA", "NRO_INTERNI")] = "(SELECT COUNT(*) FROM DOC_LISTE_DISTRIB_RIGHE R WHERE R.ID_LISTA_DISTRIB=T.ID_LISTA_DISTRIB AND R.ID_DIPENDENTE IS NOT NULL)",
        [("DOC_LISTE_DISTRIB_TESTATA", "NRO_ESTERNI")] = "(SELECT COUNT(*) FROM DOC_LISTE_DISTRIB_RIGHE R WHERE R.ID_LISTA_DISTRIB=T.ID_LISTA_DISTRIB AND R.ID_CONTO IS NOT NULL)",
        [("DOC_LISTE_DISTRIB_RIGHE", "DESTINATARIO")] = "CASE WHEN T.ID_DIPENDENTE IS NOT NULL THEN (SELECT LTRIM(RTRIM(ISNULL(PA.COGNOME,'')+' '+ISNULL(PA.NOME,''))) FROM PER_ANAGRAFICA PA WHERE PA.ID_DIPENDENTE=T.ID_DIPENDENTE)"
            + " ELSE (SELECT GA.RAGIONE_SOCIALE FROM GCF_ANAGRAFICA GA WHERE GA.ID_CONTO=T.ID_CONTO) END",
        [("DOC_LISTE_DISTRIB_RIGHE", "E_MAIL")] = "CASE WHEN T.ID_DIPENDENTE IS NOT NULL THEN (SELECT PA.E_MAIL FROM PER_ANAGRAFICA PA WHERE PA.ID_DIPENDENTE=T.ID_DIPENDENTE)"
            + " ELSE (SELECT COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL) FROM GCF_ANAGRAFICA GA LEFT JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO=T.ID_CONTATTO WHERE GA.ID_CONTO=T.ID_CONTO) END",
        [("DOC_LISTE_DISTRIB_RIGHE", "STATO")] = "(SELECT PA.STATO FROM PER_ANAGRAFICA PA WHERE PA.ID_DIPENDENTE=T.ID_DIPENDENTE)",
        [("DOC_LISTE_DISTRIB_RIGHE", "CONTATTO")] = "(SELECT LTRIM(RTRIM(ISNULL(GC.COGNOME,'')+' '+ISNULL(GC.NOME,''))) FROM GCF_CONTATTI GC WHERE GC.ID_CONTATTO=T.ID_CONTATTO)",
        [("DOC_LISTE_DISTRIB_RIGHE", "TIPO_CONTO")] = "(SELECT GTC.DESCR_TIPO_CONTO FROM GCF_ANAGRAFICA GA JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR=GA.ID_TIPO_CONTO WHERE GA.ID_CONTO=T.ID_CONTO)",
    };

    /// <summary>
    /// The private overload seeds DynamicParameters with filterParameters, so filter text can
    /// reference named values beyond the scope parameter.
    /// </summary>
    public OpzioniData Load(OpzioniCatalog.Section section) => Load(section, null);

    private OpzioniData Load(OpzioniCatalog.Section section, object? filterParameters)
    {
        using var c = _db.Create();
        // The schema is read on every load, so the grid follows the table's current columns.
        var schema = Schema(c, section.Table);
        var readOnly = new HashSet<string>(section.ReadOnlyColumns ?? [], StringComparer.OrdinalIgnoreCase);
        // Hidden columns are left out of both the grid description and the SELECT, but key columns
        // stay even when listed as hidden.
        var shown = schema.Where(x => Shown(section, x.Name)).ToList();
        var projected = section.ProjectedColumns ?? [];
        // A column is editable when it is neither identity nor read-only. It is required when NOT
        // NULL, without default and not identity. Projected columns are appended as nullable,
        // non-key and non-editable, typed int when the name starts with NRO_ and nvarchar
        // otherwise.
        var columns = shown.Select(x => new OpzioniColumn(x.Name, x.Name, x.SqlType, x.Nullable,
            section.KeyColumns.Contains(x.Name, StringComparer.OrdinalIgnoreCase), x.Identity,
            !x.Identity && !readOnly.Contains(x.Name), !x.Nullable && !x.HasDefault && !x.Identity, x.HasDefault,
            x.MaxLength, x.Precision, x.Scale))
            .Concat(projected.Select(n => new OpzioniColumn(n, n, n.StartsWith("NRO_", StringComparison.Ordinal) ? "int" : "nvarchar",
                true, false, false, false, false, false, null, null, null))).ToList();
        var p = new DynamicParameters(filterParameters);
        // A non-empty OrderBy wins; otherwise rows sort by the key columns, and with neither no
        // ORDER BY is emitted. OrderDescending puts DESC on every order column.
        var order = section.OrderBy is { Length: > 0 } ob ? ob : section.KeyColumns;
        // Each projected column's SQL is taken from Projections by table and name. A pair missing
        // from that map makes the indexer throw before the query runs.
        var sql = $"SELECT {string.Join(",", shown.Select(x => "T." + Bracket(x.Name)).Concat(projected.Select(n => Projections[(section.Table, n)] + " " + Bracket(n))))} FROM {Bracket(section.Table)} T{Where(section, p)}"
            + (order.Length == 0 ? "" : $" ORDER BY {string.Join(",", order.Select(o => "T." + Bracket(o) + (section.OrderDescending ? " DESC" : "")))}");
        var rows = c.Query(sql, p).Select(r =>
        {
            // Dapper's untyped rows implement IDictionary<string, object>. The copy is hashed by
            // RowVersion without projected columns, the same rule Update applies to the stored
            // row, so the versions compare equal when nothing changed.
            var row = ((IDictionary<string, object?>)r).ToDictionary(kv => kv.Key, kv => kv.Value);
            return new OpzioniRow(row!, RowVersion(section, row));
        }).ToList();
        // The section's insert defaults from OpzioniLegacyRules travel with the data.
        return new OpzioniData(columns, rows, OpzioniLegacyRules.InsertDefaults(section)!);
    }

    /// <summary>Inserts one row; the scope value is set, a reserved key is taken as sent, otherwise the sequence gives it.</summary>
    public IReadOnlyDictionary<string, object?> Insert(OpzioniCatalog.Section section, IReadOnlyDictionary<string, JsonElement> values, bool reservedKey)
    {
        using var c = _db.Create();
        c.Open();
        // The schema read, sequence draw and insert share one transaction, so a failed validation
        // or insert commits no row.
        using var tx = c.BeginTransaction();
        var schema = Schema(c, section.Table, tx);
        var row = Clr(values);
        // Defaults go in first, so the scope value and sequence key set next override any default
        // for the same column.
        OpzioniLegacyRules.ApplyInsertDefaults(section, row);
        // A direct scope column is forced to the section's value whatever the client sent. With a
        // parent-table scope nothing is set here.
        if (section.ScopeColumn is not null && section.ScopeValue is not null && section.ScopeParentTable is null) row[section.ScopeColumn] = section.ScopeValue;
        // A key comes from the sequence only when the caller did not reserve one and the key has
        // one column. Composite or reserved keys keep the values sent.
        if (!reservedKey && section.Sequence is not null && section.KeyColumns.Length == 1)
            row[section.KeyColumns[0]] = Sequences.NextId(c, tx, section.Sequence);
        // Rules run on the finished row, after defaults, scope and key are in place.
        if (OpzioniLegacyRules.ValidateRow(section, row) is { } issue) throw ApiException.Validation(issue.Field, issue.Message);
        // Only schema columns present in the row are inserted, so unknown names are dropped and
        // absent columns take their table defaults. Identity columns are never written.
        var cols = schema.Where(x => !x.Identity && row.ContainsKey(x.Name)).ToList();
        var p = new DynamicParameters();
        // Values become positional parameters v0, v1, and so on, in the same order as cols.
        for (var i = 0; i < cols.Count; i++) p.Add("v" + i, row[cols[i].Name]);
        var identity = schema.FirstOrDefault(x => x.Identity);
        // SCOPE_IDENTITY yields the identity generated by this insert in this scope, or NULL when
        // there was none.
        var id = c.ExecuteScalar<object?>($"INSERT INTO {Bracket(section.Table)}({string.Join(",", cols.Select(x => Bracket(x.Name)))}) VALUES({string.Join(",", cols.Select((_, i) => "@v" + i))}); SELECT SCOPE_IDENTITY()", p, tx);
        // The generated id is copied into the returned row only when the table has an identity
        // column and a value came back.
        if (identity is not null && id is not null and not DBNull) row[identity.Name] = id;
        tx.Commit();
        return row;
    }

    /// <summary>
    /// Builds an equality for every key column, and a key column missing from the map raises a
    /// validation error naming that column. Parameters are named k0, k1 and so on, so the
    /// v-parameters Update later adds to the same object do not collide.
    /// </summary>
    private static (string Sql, DynamicParameters P) KeyWhere(OpzioniCatalog.Section section, IReadOnlyDictionary<string, object?> key)
    {
        var p = new DynamicParameters();
        var parts = new List<string>();
        for (var i = 0; i < section.KeyColumns.Length; i++)
        {
            var col = section.KeyColumns[i];
            if (!key.TryGetValue(col, out var v)) throw ApiException.Validation(col, "Chiave mancante");
            p.Add("k" + i, v);
            parts.Add($"{Bracket(col)}=@k{i}");
        }
        return (" WHERE " + string.Join(" AND ", parts), p);
    }

    /// <summary>Generic update of one row by key; a users-section write that renames a code moves its login and returns it, else null.</summary>
    public AppManRenamedLogin? Update(OpzioniCatalog.Section section, OpzioniWrite write, string? currentUserCode)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        var schema = Schema(c, section.Table, tx);
        var values = Clr(write.Values);
        // Without a separate Key the values carry the key themselves, which is why key columns are
        // then left out of the SET list below.
        var key = write.Key is null ? values : Clr(write.Key);
        var (where, p) = KeyWhere(section, key);
        // UPDLOCK with HOLDLOCK keeps the row locked from this read until commit, so no other
        // writer can change it between the version check and the UPDATE.
        var stored = c.QuerySingleOrDefault($"SELECT * FROM {Bracket(section.Table)} WITH (UPDLOCK,HOLDLOCK){where}", p, tx) as IDictionary<string, object?>
            ?? throw ApiException.NotFound("Riga non trovata");
        // The check is skipped when the client sent no version. The stored row is hashed with the
        // same shown-columns rule as Load.
        if (write.Version is not null && DataVersion.IsStale(write.Version, RowVersion(section, stored)))
            throw ApiException.Conflict("La riga è stata modificata da un altro utente");
        // Rules see the stored row with the incoming values laid over it, so a partial write is
        // validated as the complete row it would produce.
        var merged = stored.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in values) merged[kv.Key] = kv.Value;
        if (OpzioniLegacyRules.ValidateRow(section, merged) is { } issue) throw ApiException.Validation(issue.Field, issue.Message);
        var readOnly = new HashSet<string>(section.ReadOnlyColumns ?? [], StringComparer.OrdinalIgnoreCase);
        // Only sent, non-identity, non-read-only schema columns are set. When the key came from a
        // separate Key map, key columns present in values are updated too, which lets a key
        // change.
        var cols = schema.Where(x => !x.Identity && values.ContainsKey(x.Name) && !readOnly.Contains(x.Name)
            && !(write.Key is null && section.KeyColumns.Contains(x.Name, StringComparer.OrdinalIgnoreCase))).ToList();
        // For NGT_UTENTI, RenameLogin runs inside the same transaction, before the UPDATE, and
        // gets both the stored row and the new values. Other tables return null.
        var renamed = section.Table == "NGT_UTENTI" ? RenameLogin(c, tx, stored, values) : null;
        // With nothing to set the transaction still commits, so the lock and version check happen
        // but the row stays as it was.
        if (cols.Count > 0)
        {
            // The v-parameters join the k-parameters KeyWhere already put in p, since the UPDATE
            // reuses the same WHERE.
            for (var i = 0; i < cols.Count; i++) p.Add("v" + i, values[cols[i].Name]);
            c.Execute($"UPDATE {Bracket(section.Table)} SET {string.Join(",", cols.Select((x, i) => $"{Bracket(x.Name)}=@v{i}"))}{where}", p, tx);
        }
        tx.Commit();
        return renamed;
    }

    public void Delete(OpzioniCatalog.Section section, OpzioniWrite write)
    {
        using var c = _db.Create();
        // The key comes from Key when sent, otherwise from Values. The row is chosen by key
        // columns alone, with no version comparison and no scope condition.
        var (where, p) = KeyWhere(section, Clr(write.Key ?? write.Values));
        c.Execute($"DELETE FROM {Bracket(section.Table)}{where}", p);
    }

    /// <summary>Deletes every row of the section (its scope and filter).</summary>
    public int DeleteAll(OpzioniCatalog.Section section)
    {
        using var c = _db.Create();
        var p = new DynamicParameters();
        // Uses the same Where as Load, so it removes the rows the grid lists under scope, null
        // filter and filter, and returns the affected count. With none of these set, it empties
        // the table.
        return c.Execute($"DELETE T FROM {Bracket(section.Table)} T{Where(section, p)}", p);
    }

    /// <summary>Checks each row of the batch with the section's rules; the first issue is a validation error.</summary>
    public void Validate(OpzioniCatalog.Section section, OpzioniValidationRequest request, string currentUserCode)
    {
        // A null operation list checks nothing and delete operations are skipped. Each other
        // operation is validated on its own values, without the stored row Update merges in, and
        // the first issue ends the loop.
        foreach (var op in request.Operations ?? [])
        {
            if (op.Kind.Equals("delete", StringComparison.OrdinalIgnoreCase)) continue;
            var row = Clr(op.Values);
            if (OpzioniLegacyRules.ValidateRow(section, row) is { } issue) throw ApiException.Validation(issue.Field, issue.Message);
        }
    }

    public CustomDataDeleteImpact CustomDataDeleteImpact(OpzioniCatalog.Section section, OpzioniWrite write)
    {
        // Tables for which CustomDataDeleteCascade reports no impact return zero fields and zero
        // values without a query.
        if (!CustomDataDeleteCascade.HasImpact(section.Table)) return new CustomDataDeleteImpact(0, 0);
        using var c = _db.Create();
        // Only the first key column is read, and a missing one makes the indexer throw. For
        // CDATA_SECTIONS the id counts the section's fields and the module values stored under
        // them; otherwise it is taken as a field id and only its values are counted.
        var id = Clr(write.Key ?? write.Values)[section.KeyColumns[0]];
        return section.Table == "CDATA_SECTIONS"
            ? c.QuerySingle<CustomDataDeleteImpact>(sql: """
                SELECT (SELECT COUNT(*) FROM CDATA_FIELDS WHERE ID_CDATA_SEC=@id) Fields,
                (SELECT COUNT(*) FROM CDATA_MODULE_VALUES V JOIN CDATA_FIELDS F ON F.ID_CDATA_FLD=V.ID_CDATA_FLD WHERE F.ID_CDATA_SEC=@id) [Values]
                """, param: new { id })
            : c.QuerySingle<CustomDataDeleteImpact>(sql: "SELECT 0 Fields,(SELECT COUNT(*) FROM CDATA_MODULE_VALUES WHERE ID_CDATA_FLD=@id) [Values]", param: new { id });
    }
}
