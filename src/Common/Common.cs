using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Common;

// ---------- Row → coercizioni tipate ----------
public static class Cols
{
    /// <summary>
    /// A missing key reads as null, so every coercion below treats an absent column like a NULL
    /// one.
    /// </summary>
    private static object? Get(IDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) ? v : null;

    public static string? Str(this IDictionary<string, object?> row, string key)
        => Get(row, key)?.ToString()?.Trim();

    public static int? Integer(this IDictionary<string, object?> row, string key)
    {
        var v = Get(row, key);
        return v switch
        {
            null => null,
            int i => i,
            long l => (int)l,
            short s => s,
            byte b => b,
            decimal d => (int)d,
            double d => (int)d,
            float f => (int)f,
            _ => int.TryParse(v.ToString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null,
        };
    }

    public static int IntOr(this IDictionary<string, object?> row, string key, int def = 0) => Integer(row, key) ?? def;

    public static double? Dbl(this IDictionary<string, object?> row, string key)
    {
        var v = Get(row, key);
        return v switch
        {
            null => null,
            double d => d,
            float f => f,
            decimal d => (double)d,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            _ => double.TryParse(v.ToString()?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : null,
        };
    }

    /// <summary>
    /// Unlike the other readers, null or unparsable values give 0m rather than null.
    /// </summary>
    public static decimal Dec(this IDictionary<string, object?> row, string key)
    {
        var v = Get(row, key);
        return v switch
        {
            null => 0m,
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            _ => decimal.TryParse(v.ToString()?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0m,
        };
    }

    public static DateTime? Dt(this IDictionary<string, object?> row, string key)
    {
        var v = Get(row, key);
        return v switch
        {
            null => null,
            DateTime dt => dt,
            _ => DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p : null,
        };
    }

    /// <summary>
    /// Only "Y" in any case, after trimming, counts as true; null, "N" and anything else count as
    /// false.
    /// </summary>
    public static bool IsY(this IDictionary<string, object?> row, string key)
        => string.Equals(Str(row, key), "Y", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Revisione dell'insieme righe restituito da una lettura (scheda o lista): hash SHA-256 sui token
/// delle righe ordinati in modo ordinale, quindi indipendente dall'ordine in cui il DB restituisce le righe.
/// </summary>
public static class DataVersion
{
    public const string Header = "X-Data-Version";
    /// Segnaposto, nella SQL di lettura, dei lock in scrittura: vuoto in lettura normale; espanso in
    /// <see cref="LockHint"/> quando <see cref="Check"/> rilegge la versione corrente prima di scrivere.
    public const string LockToken = "{LOCK}";
    private const string LockHint = " WITH (UPDLOCK, HOLDLOCK)";

    public static string Of(IEnumerable<IDictionary<string, object?>> rows)
    {
        // Rows are tokenised and sorted ordinally before joining with 0x1E, so the row order the
        // database returns does not change the hash.
        var canon = string.Join('\x1E', rows.Select(Token).Order(StringComparer.Ordinal));
        // Lower-case hex of SHA-256, 64 characters, compared ordinally by IsStale.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
    }

    /// <summary>Legge la versione senza lock.</summary>
    public static string Read(IDbConnection conn, IDbTransaction? tx, string sql, object? param)
        => ReadCore(conn, tx, sql.Replace(LockToken, string.Empty), param);

    /// <summary>Legge la versione su una connessione nuova.</summary>
    public static string Read(IDbConnectionFactory db, string sql, object? param)
    {
        using var conn = db.Create();
        return Read(conn, null, sql, param);
    }

    /// <summary>
    /// Rilegge la scheda col lock di riga e ne confronta la versione con quella attesa dal client:
    /// se diversa lancia un conflitto. Senza versione attesa non controlla nulla.
    /// </summary>
    public static void Check(IDbConnection conn, IDbTransaction? tx, string sql, object? param,
        string? expected, string message)
    {
        // A null expected version skips the check completely, so clients that send no version are
        // never refused.
        if (expected is null) return;
        // The re-read expands the lock placeholder to UPDLOCK, HOLDLOCK, so within the caller's
        // transaction the rows stay locked between the check and the write.
        if (IsStale(expected, ReadCore(conn, tx, sql.Replace(LockToken, LockHint), param)))
            throw ApiException.Conflict(message);
    }

    internal static bool IsStale(string expected, string current)
        => !string.Equals(expected, current, StringComparison.Ordinal);

    private static string ReadCore(IDbConnection conn, IDbTransaction? tx, string sql, object? param)
    {
        var rows = new List<IDictionary<string, object?>>();
        using var multi = conn.QueryMultiple(sql, param, tx);
        var set = 0;
        while (!multi.IsConsumed)
        {
            foreach (var raw in multi.Read(buffered: true))
            {
                var row = ((IDictionary<string, object?>)raw).AsDict();
                // The result-set index is added to each row so that identical rows from different
                // statements hash differently.
                row["#set"] = set; // distingue le righe dei diversi result set
                rows.Add(row);
            }
            set++;
        }
        return Of(rows);
    }

    /// Coppie chiave=valore ordinate per chiave, ciascuna chiusa da 0x1F.
    private static string Token(IDictionary<string, object?> row)
        => string.Concat(row.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + Canon(kv.Value) + '\x1F'));

    /// Forma canonica del valore: prefisso di tipo e formato invariante.
    private static string Canon(object? v) => v switch
    {
        null or DBNull => "\0",
        string s => "s" + s,
        DateTime dt => "t" + dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        byte[] bytes => "b" + Convert.ToBase64String(bytes),
        IFormattable n => "n" + n.ToString(null, CultureInfo.InvariantCulture),
        _ => "o" + v.ToString(),
    };
}

/// <summary>
/// SQL di lettura della versione per una scheda testata+righe: la testata (con il segnaposto del lock)
/// e le righe figlie della stessa chiave.
/// </summary>
public static class ChildListVersion
{
    /// Due statement: la testata, col segnaposto <see cref="DataVersion.LockToken"/>, e le colonne
    /// <paramref name="childColumns"/> delle righe figlie con la stessa chiave <c>@id</c>.
    public static string Sql(string parentTable, string key, string childColumns, string childTable)
        => $"SELECT 1 AS P FROM {parentTable}{DataVersion.LockToken} WHERE {key} = @id; " +
            $"SELECT {childColumns} FROM {childTable} WHERE {key} = @id";
}

/// <summary>
/// Aggiornamento per campo: applica all'ultima versione solo i valori che l'utente ha cambiato
/// rispetto alla versione caricata. Un campo cambiato sia dall'utente sia, nel frattempo, da un altro
/// utente con un valore diverso porta a un <c>409</c>.
/// </summary>
public static class FieldMerge
{
    /// Aggiornamento per singolo campo applicato a una lista di etichette, con <c>409</c> su conflitto.
    /// I campi non toccati dall'utente prendono il valore dell'ultima versione.
    public static T Merge<T>(T mine, T loaded, T current, IReadOnlyDictionary<string, string> labels)
        where T : class
    {
        var conflicts = new List<string>();
        var toApply = new List<PropertyInfo>();
        foreach (var (name, label) in labels)
        {
            var p = typeof(T).GetProperty(name, BindingFlags.Instance | BindingFlags.Public)
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no property {name}");
            var m = Canon(p.GetValue(mine));
            var l = Canon(p.GetValue(loaded));
            var c = Canon(p.GetValue(current));
            // mine equals loaded means the user left the field alone; a differing current is then
            // carried over from the latest version.
            if (m == l)
            {
                if (c != l) toApply.Add(p); // campo non toccato: segue l'ultima versione
            }
            else if (Loose(c) != Loose(l) && Loose(c) != Loose(m) && !conflicts.Contains(label))
                conflicts.Add(label); // modificato nel frattempo anche dall'altro utente
        }
        // All conflicts are gathered first, so a single 409 lists every clashing field label once.
        if (conflicts.Count > 0) throw Conflict(conflicts);
        // With nothing to carry over, the caller's own instance is returned unchanged rather than
        // a copy.
        if (toApply.Count == 0) return mine;
        // MemberwiseClone makes a shallow copy: reference-typed properties are shared with mine.
        var result = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(mine, null)!;
        foreach (var p in toApply) p.SetValue(result, p.GetValue(current));
        return result;
    }

    /// Tratta "0" come vuoto, così un campo a zero e uno svuotato non vanno in conflitto.
    private static string Loose(string canon) => canon == "0" ? "" : canon;

    /// Il campo è stato cambiato rispetto alla versione caricata?
    public static bool Changed<T>(T mine, T loaded, string property) where T : class
    {
        // The property is assumed to exist; an unknown name throws NullReferenceException, unlike
        // Merge's descriptive error.
        var p = typeof(T).GetProperty(property, BindingFlags.Instance | BindingFlags.Public)!;
        return Canon(p.GetValue(mine)) != Canon(p.GetValue(loaded));
    }

    /// Nessuno dei campi elencati è stato cambiato rispetto alla versione caricata?
    public static bool Untouched<T>(T mine, T loaded, IReadOnlyDictionary<string, string> labels)
        where T : class
        => labels.Keys.All(name =>
        {
            var p = typeof(T).GetProperty(name, BindingFlags.Instance | BindingFlags.Public)!;
            return Canon(p.GetValue(mine)) == Canon(p.GetValue(loaded));
        });

    /// Forma neutra dalla cultura per il confronto dei valori.
    public static string Canon(object? v) => v switch
    {
        null => "",
        string s => s.Trim(),
        bool b => b ? "Y" : "N",
        DateTime dt => dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        decimal m => Number(m),
        double d => double.IsFinite(d) && Math.Abs(d) < 1e20 ? Number((decimal)d) : d.ToString("R", CultureInfo.InvariantCulture),
        float f => Canon((double)f),
        sbyte or byte or short or ushort or int or uint or long or ulong
            => Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        Enum e => e.ToString(),
        _ => System.Text.Json.JsonSerializer.Serialize(v, v.GetType()),
    };

    /// Numero in forma invariante, senza zeri decimali finali.
    private static string Number(decimal m)
        => (m / 1.0000000000000000000000000000m).ToString("G29", CultureInfo.InvariantCulture);

    /// Errore <c>409</c> con i nomi dei campi in conflitto.
    public static ApiException Conflict(IReadOnlyList<string> labels) => ApiException.Conflict(labels.Count == 1
        ? $"Il campo «{labels[0]}» è stato modificato nel frattempo da un altro utente. Ricarica la scheda per vedere il valore attuale."
        : "I campi " + string.Join(", ", labels.Select(n => $"«{n}»")) + " sono stati modificati nel frattempo da un altro utente. Ricarica la scheda per vedere i valori attuali.");
}

/// <summary>
/// Lettura della testata come salvata in tabella, per l'unione campo per campo.
/// </summary>
public static class HeaderMergeRow
{
    /// Colonna opzionale, letta solo se presente in tabella.
    public const string NoteHtml = "NOTE_HTML";

    /// Le colonne testata com'è adesso in tabella, le extra opzionali solo se presenti.
    public static IDictionary<string, object?>? Read(IDbConnection conn, string table, string keyColumn,
        int id, IEnumerable<string> snapshotColumns, params string[] extraColumns)
    {
        // NOTE_HTML is included only when the column exists in this database; any other extra
        // column is always selected.
        var cols = snapshotColumns.Concat(extraColumns.Where(c =>
            c != NoteHtml || SchemaColumns.Has(conn, table, NoteHtml)));
        // Table and column names are put into the SQL text as given; only the id is a parameter. A
        // missing row gives null.
        var row = conn.Query($"SELECT {string.Join(", ", cols)} FROM {table} WHERE {keyColumn} = @id",
            new { id }).FirstOrDefault();
        return row is null ? null : ((IDictionary<string, object?>)row).AsDict();
    }

    /// Colonne viste al caricamento: base e opzionali presenti nella riga caricata.
    public static IEnumerable<string> PriorColumns(IEnumerable<string> snapshotColumns,
        IDictionary<string, object?> prior, params string[] extraColumns)
        => snapshotColumns.Concat(extraColumns.Where(prior.ContainsKey));
}

/// <summary>
/// Formato ISO delle date: a minuti se secondi e millisecondi sono zero, a secondi se solo i
/// millisecondi sono zero, altrimenti con la frazione senza zeri finali.
/// </summary>
public static class IsoDateTime
{
    /// Cella di un lettore ADO/Dapper → stringa ISO.
    public static string? FromDbValue(object? o) => o switch
    {
        null or DBNull => null,
        DateTime dt => Format(dt),
        DateTimeOffset dto => Format(dto.DateTime),
        _ => Format(DateTime.Parse(o.ToString()!, CultureInfo.InvariantCulture)),
    };

    public static string Format(DateTime dt)
    {
        var inv = CultureInfo.InvariantCulture;
        // 09:30:00 gives "…T09:30" and 09:30:15 gives "…T09:30:15".
        if (dt.Second == 0 && dt.Millisecond == 0) return dt.ToString("yyyy-MM-ddTHH:mm", inv);
        if (dt.Millisecond == 0) return dt.ToString("yyyy-MM-ddTHH:mm:ss", inv);
        // Trailing fraction zeros are trimmed: .1230000 becomes ".123". The sub-millisecond ticks
        // are kept even when Millisecond is 0.
        return dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", inv).TrimEnd('0');
    }
}
