/*
 * Edits the single-row parameter tables (TAB_PARAMETRI_1 and PRG_PARAMETRI) through one generic
 * load/update pair driven by the table schema. Password and logo columns are left out of that grid
 * and handled by their own methods. LoadSingleton pairs each row with a RowVersion taken over the
 * same filtered columns that UpdateSingleton later reads under lock, so a stale edit is detected
 * before anything is written. The access-log methods read SW9_ACCESS_LOG through the generic
 * section loader, count it and empty it.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>
/// Single-row parameter tables (TAB_PARAMETRI_1 for the general parameters and the add-in,
/// PRG_PARAMETRI for projects), the company logos, the administrator password and the access log.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>Password and logo columns are not part of the parameter grid: they have their own endpoints.</summary>
    private static bool SingletonColumn(string name)
        => !name.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase) && !name.Contains("LOGO", StringComparison.OrdinalIgnoreCase)
           && !name.Equals("PASSWD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Columns are filtered by SingletonColumn: a name containing PASSWORD or LOGO, or exactly
    /// PASSWD, is hidden. So ADMIN_PASSWORD and PRINT_LOGO_EXT are dropped, while PASSWD_LEN would
    /// stay.
    /// </summary>
    private OpzioniData LoadSingleton(string table)
    {
        using var c = _db.Create();
        var schema = Schema(c, table).Where(x => SingletonColumn(x.Name)).ToList();
        var columns = schema.Select(x => new OpzioniColumn(x.Name, x.Name, x.SqlType, x.Nullable, false, x.Identity, !x.Identity,
            false, x.HasDefault, x.MaxLength, x.Precision, x.Scale)).ToList();
        // TOP 1 yields at most one row, and an empty table yields none. Each row is copied into a
        // plain dictionary so RowVersion hashes only the filtered columns.
        var rows = c.Query($"SELECT TOP 1 {string.Join(",", schema.Select(x => Bracket(x.Name)))} FROM {Bracket(table)}").Select(r =>
        {
            var row = ((IDictionary<string, object?>)r).ToDictionary(kv => kv.Key, kv => kv.Value);
            return new OpzioniRow(row!, RowVersion(row));
        }).ToList();
        return new OpzioniData(columns, rows);
    }

    private void UpdateSingleton(string table, OpzioniWrite write)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        var schema = Schema(c, table, tx);
        var values = Clr(write.Values);
        // Only non-identity, visible columns present in the written values are updated. Columns
        // the client omits keep their stored value.
        var cols = schema.Where(x => !x.Identity && SingletonColumn(x.Name) && values.ContainsKey(x.Name)).ToList();
        // UPDLOCK,HOLDLOCK keeps the row locked until commit, so two saves cannot both pass the
        // version check. QuerySingle throws when the table has no row.
        var stored = c.QuerySingle($"SELECT TOP 1 {string.Join(",", schema.Where(x => SingletonColumn(x.Name)).Select(x => Bracket(x.Name)))} FROM {Bracket(table)} WITH (UPDLOCK,HOLDLOCK)", null, tx) as IDictionary<string, object?>;
        // With no version supplied, the check is skipped and the write proceeds.
        if (write.Version is not null && DataVersion.IsStale(write.Version, RowVersion(stored!.ToDictionary(kv => kv.Key, kv => kv.Value))))
            throw ApiException.Conflict("I parametri sono stati modificati da un altro utente");
        // When no column qualifies, no UPDATE runs; only the lock and the version check happen
        // before commit.
        if (cols.Count > 0)
        {
            var p = new DynamicParameters();
            // Parameters are numbered by position. For example, values {A:1,B:2} with B an
            // identity give "UPDATE [T] SET [A]=@v0".
            for (var i = 0; i < cols.Count; i++) p.Add("v" + i, values[cols[i].Name]);
            c.Execute($"UPDATE {Bracket(table)} SET {string.Join(",", cols.Select((x, i) => $"{Bracket(x.Name)}=@v{i}"))}", p, tx);
        }
        tx.Commit();
    }

    public OpzioniData LoadGeneralSingleton(string sectionKey) => LoadSingleton("TAB_PARAMETRI_1");
    public void UpdateGeneralSingleton(string sectionKey, OpzioniWrite write) => UpdateSingleton("TAB_PARAMETRI_1", write);
    public OpzioniData LoadProjectParameters() => LoadSingleton("PRG_PARAMETRI");
    public void UpdateProjectParameters(OpzioniWrite write) => UpdateSingleton("PRG_PARAMETRI", write);

    /// <summary>The administrator password of the general parameters, stored through the password service's hash.</summary>
    public void ChangeGeneralAdministratorPassword(string password)
    {
        using var c = _db.Create();
        // With no WHERE clause, every row of TAB_PARAMETRI_1 receives the value as passed in.
        c.Execute(sql: "UPDATE TAB_PARAMETRI_1 SET ADMIN_PASSWORD=@password", param: new { password });
    }

    /// <summary>Logos travel as base64 text; an empty string clears a logo.</summary>
    public GeneralLogos LoadGeneralLogos()
    {
        using var c = _db.Create();
        var row = c.QueryFirstOrDefault(sql: "SELECT TOP 1 PRINT_LOGO, PRINT_LOGO_EXT, DISPLAY_LOGO FROM TAB_PARAMETRI_1") as IDictionary<string, object?>;
        // Yields "" when there is no row, the column is missing, or its value is not a byte array
        // such as a NULL.
        string B64(string key) => row is not null && row.TryGetValue(key, out var v) && v is byte[] b ? Convert.ToBase64String(b) : "";
        return new GeneralLogos(B64("PRINT_LOGO"), row?["PRINT_LOGO_EXT"] as string ?? "", B64("DISPLAY_LOGO"));
    }

    public void SaveGeneralLogos(GeneralLogos write)
    {
        // Null or empty text stores NULL, which clears the logo. Text that is not valid base64
        // makes Convert.FromBase64String throw a FormatException before the UPDATE runs.
        static byte[]? Bytes(string? s) => string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s);
        using var c = _db.Create();
        c.Execute(sql: "UPDATE TAB_PARAMETRI_1 SET PRINT_LOGO=@print, PRINT_LOGO_EXT=@ext, DISPLAY_LOGO=@display", param: new
        {
            print = Bytes(write.PrintLogo),
            ext = string.IsNullOrEmpty(write.PrintLogoExtension) ? null : write.PrintLogoExtension,
            display = Bytes(write.DisplayLogo)
        });
    }

    public OpzioniData LoadAppManAccessLog(AppManAccessLogRange.Range range)
    {
        // The range is half-open, including From and excluding ToBound, and the newest accesses
        // come first.
        var section = Section("appman", "log-accessi") with { FilterSql = "T.ACCESS_DATE>=@from AND T.ACCESS_DATE<@to", OrderBy = ["ACCESS_DATE"], OrderDescending = true };
        return Load(section, new { from = range.From, to = range.ToBound });
    }

    public int CountAppManAccessLog()
    {
        using var c = _db.Create();
        return c.ExecuteScalar<int>(sql: "SELECT COUNT(*) FROM SW9_ACCESS_LOG");
    }

    public int DeleteAllAppManAccessLog()
    {
        using var c = _db.Create();
        // Returns the number of deleted log rows.
        return c.Execute(sql: "DELETE FROM SW9_ACCESS_LOG");
    }
}
