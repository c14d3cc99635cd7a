/*
 * Supports optimistic concurrency for detail save and delete, hands out ids from named sequences,
 * and fingerprints row columns. RowVersion.Of turns the chosen columns of a row into a version
 * through DataVersion. Ensure recomputes that version for the current row, and EnsureVersion then
 * compares it with the version the client sent, throwing a conflict when the row has gone or
 * differs. On delete, EnsureOwned runs first: it tells a row the client never had apart from one
 * removed after the client loaded it. RowVersionToken is a separate SHA-256 fingerprint that tags
 * each value with its type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Syrilio.Common;

/// <summary>Compare-and-swap on detail save/delete: reject an edit or removal
/// of a row this client never saw.</summary>
public static class RowVersion
{
    /// <summary>Version of the visible row state over the given columns.</summary>
    public static string Of(IDictionary<string, object?> row, IReadOnlyList<string> columns)
    {
        // Every listed column goes into an ordinal-keyed snapshot, and a column the row lacks is
        // stored as null, so a missing column and a null value give the same version.
        var snapshot = new Dictionary<string, object?>(columns.Count, StringComparer.Ordinal);
        foreach (string column in columns)
            snapshot[column] = row.TryGetValue(column, out var value) ? value : null;
        return DataVersion.Of(new[] { snapshot });
    }

    /// <summary>Ownership gates for detail delete: ok/deleted/not_found per contract.</summary>
    public static IDictionary<string, object?> EnsureOwned(
        string? expected, [NotNull] IDictionary<string, object?>? current,
        Func<IDictionary<string, object?>, bool>? ownedBy, string notFoundMessage, string deletedMessage)
    {
        // A missing row means not found when the caller sent no version, because it never loaded
        // the row, and a conflict with deletedMessage when it did send one, because the row went
        // away after it was loaded.
        if (current == null)
            throw expected == null ? ApiException.NotFound(notFoundMessage) : ApiException.Conflict(deletedMessage);
        // A row that fails the ownedBy test gets the same not-found error as an absent row; when
        // ownedBy is null, every existing row passes.
        if (ownedBy != null && !ownedBy(current))
            throw ApiException.NotFound(notFoundMessage);
        return current;
    }

    public static void Ensure(string? expected, IDictionary<string, object?>? current,
        IReadOnlyList<string> columns, string modifiedMessage, string deletedMessage)
    {
        // With no expected version the check is skipped entirely, even when the row no longer
        // exists.
        if (expected == null) return; // no version from this caller
        EnsureVersion(expected, current == null ? null : Of(current, columns), modifiedMessage, deletedMessage);
    }

    /// <summary>Over already computed versions.</summary>
    public static void EnsureVersion(string? expected, string? currentVersion,
        string modifiedMessage, string deletedMessage)
    {
        if (expected == null) return;
        // Deletion is tested before staleness, so a vanished row gets the deleted wording and
        // never the modified one.
        if (currentVersion == null) throw ApiException.Conflict(deletedMessage);
        if (DataVersion.IsStale(expected, currentVersion)) throw ApiException.Conflict(modifiedMessage);
    }

    /// <summary>The conflict wording of every module with a row version column.</summary>
    public static (string Modified, string Deleted) Wording(string subject, char ending)
        => ($"{subject} è stat{ending} modificat{ending} da un altro utente dopo che la scheda è stata caricata: ricarica la scheda.",
            $"{subject} è stat{ending} eliminat{ending} da un altro utente dopo che la scheda è stata caricata: ricarica la scheda.");
}

/// <summary>Named sequences kept in SW9_SEQUENCES.</summary>
public static class Sequences
{
    public const string TemplDomanda = "EVAN_ID_DOMANDA_EVENTO_TEMP";

    /// <summary>Next value of a named sequence, on the caller's transaction.</summary>
    public static int NextId(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string seqName)
    {
        using var c = conn.CreateCommand();
        c.Transaction = tx;
        // Incrementing and reading the value in one UPDATE with OUTPUT, on the caller's
        // transaction, gives each caller its own value, and the increment rolls back with that
        // transaction.
        c.CommandText = "UPDATE SW9_SEQUENCES SET LAST_ID = LAST_ID + 1 OUTPUT inserted.LAST_ID WHERE SEQ_NAME = @p";
        var p = c.CreateParameter();
        p.ParameterName = "@p";
        p.Value = seqName;
        c.Parameters.Add(p);
        var last = c.ExecuteScalar();
        if (last is null or DBNull) throw new InvalidOperationException($"Sequence {seqName} mancante in SW9_SEQUENCES");
        return Convert.ToInt32(last);
    }
}

/// <summary>Order-sensitive fingerprint of the given columns of a row.</summary>
public static class RowVersionToken
{
    public static string Of(IDictionary<string, object?> row, IReadOnlyList<string> columns)
    {
        // Values are joined in column order, so reordering the columns changes the result; the
        // length prefix keeps a '|' inside a string from moving the boundaries, e.g. "a|b" becomes
        // s3:a|b.
        string basis = string.Join("|", columns.Select(c => Canonical(row.TryGetValue(c, out var v) ? v : null)));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }

    /// <summary>
    /// Type tags keep equal text from different types apart: the string "1" is s1:1, the int 1 is
    /// n1, and null or DBNull is ~. A decimal keeps its scale, so 1.5m and 1.50m differ, and a
    /// float is widened to double before round-trip formatting.
    /// </summary>
    private static string Canonical(object? v) => v switch
    {
        null or DBNull => "~",
        string s => "s" + s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s,
        DateTime d => "t" + d.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        double d => "d" + d.ToString("R", CultureInfo.InvariantCulture),
        float d => "d" + ((double)d).ToString("R", CultureInfo.InvariantCulture),
        decimal d => "m" + d.ToString(CultureInfo.InvariantCulture),
        IFormattable f => "n" + f.ToString(null, CultureInfo.InvariantCulture),
        _ => "o" + Convert.ToString(v, CultureInfo.InvariantCulture)
    };
}
