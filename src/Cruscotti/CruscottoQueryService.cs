using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cruscotti;

public sealed record ResultColumn(string Name, string Type);
public sealed record CruscottoResult(IReadOnlyList<ResultColumn> Columns, IReadOnlyList<Dictionary<string, object?>> Rows);

/// <summary>Esegue la query memorizzata di un cruscotto: i segnaposto <c>&lt;QB_USERID&gt;</c>/<c>&lt;QB_PROFID&gt;</c> sono
/// sostituiti prima dell'esecuzione, i nomi di colonna duplicati resi univoci e il tipo di colonna derivato dal tipo DB.</summary>
public class CruscottoQueryService(IDbConnectionFactory db)
{
    public const int QueryTimeoutSeconds = 120;

    /// <summary>Sostituisce <c>&lt;QB_USERID&gt;</c> con l'id utente e <c>&lt;QB_PROFID&gt;</c> con 0.</summary>
    public static string SubstitutePlaceholders(string codiceQuery, int userId) =>
        (codiceQuery ?? string.Empty).Replace("<QB_USERID>", userId.ToString(CultureInfo.InvariantCulture))
                                      .Replace("<QB_PROFID>", "0");

    /// <summary>Tipo di colonna: "boolean" | "date" | "number" | "string".</summary>
    public static string MapType(Type t)
    {
        if (t == typeof(bool)) return "boolean";
        if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return "date";
        // Only these CLR types map to "number"; any type not listed, including Guid and byte
        // arrays, maps to "string".
        if (t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int) || t == typeof(uint)
            || t == typeof(long) || t == typeof(ulong) || t == typeof(decimal) || t == typeof(double) || t == typeof(float)) return "number";
        return "string";
    }

    /// <summary>Nomi duplicati → nome + "_n" con il primo n (da 1) non ancora usato.</summary>
    public static IReadOnlyList<string> DedupeColumnNames(IReadOnlyList<string> raw)
    {
        // Ordinal comparison: names that differ only in case are not treated as duplicates.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var names = new string[raw.Count];
        for (int i = 0; i < raw.Count; i++)
        {
            var n = raw[i];
            // Generated names are also added to the used set, so a later raw column that matches
            // one is renamed too. For example, ["A", "A", "A_1"] becomes ["A", "A_1", "A_1_1"].
            if (used.Add(n)) { names[i] = n; continue; }
            int suffix = 1; // suffisso numerico crescente finché libero
            string dedup;
            do { dedup = n + "_" + (suffix++).ToString(CultureInfo.InvariantCulture); } while (!used.Add(dedup));
            names[i] = dedup;
        }
        return names;
    }

    /// <summary>Esegue la query e restituisce colonne e righe (DBNull → null).</summary>
    public virtual CruscottoResult Run(string codiceQuery, int userId)
    {
        var sql = SubstitutePlaceholders(codiceQuery, userId);
        using var conn = db.Create();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Long-running dashboard queries get 120 seconds before the provider raises a timeout.
        cmd.CommandTimeout = QueryTimeoutSeconds;
        using var r = cmd.ExecuteReader();
        var raw = new string[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++) raw[i] = r.GetName(i);
        // Row dictionaries are keyed by these deduplicated names, so duplicate columns do not
        // overwrite one another.
        var names = DedupeColumnNames(raw);
        var cols = new List<ResultColumn>(r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++) cols.Add(new ResultColumn(names[i], MapType(r.GetFieldType(i))));
        var rows = new List<Dictionary<string, object?>>();
        while (r.Read())
        {
            var d = new Dictionary<string, object?>(r.FieldCount, StringComparer.Ordinal);
            // DBNull becomes null so that serialised rows carry JSON nulls.
            for (int i = 0; i < r.FieldCount; i++) { var v = r.GetValue(i); d[names[i]] = v is DBNull ? null : v; }
            rows.Add(d);
        }
        return new CruscottoResult(cols, rows);
    }

    public virtual CruscottoResult Preview(string codiceQuery, int userId)
    {
        // Blank query text is rejected before a connection is opened.
        if (string.IsNullOrWhiteSpace(codiceQuery)) throw ApiException.Validation("codiceQuery", "Nessuna query da eseguire");
        try
        {
            return Run(codiceQuery, userId);
        }
        catch (Exception e)
        {
            // Every execution failure, including timeouts, reaches the client as a validation
            // error on codiceQuery, with the provider's message attached.
            throw ApiException.Validation("codiceQuery", "Errore nell'esecuzione della query: " + e.Message);
        }
    }
}
