/*
 * Computes a SHA-256 fingerprint of a template's graph by reading its steps, results and flows,
 * rendering each row as a text line, and hashing the text. Rows are read in primary-key order, so
 * the same rows always give the same hash. When withLocks is true, the reads take update and hold
 * locks in the caller's transaction, so the hashed rows stay fixed until that transaction ends.
 */
namespace Syrilio.Evento;

using System.Security.Cryptography;
using System.Text;
using Dapper;
using Syrilio.Config;

/// <summary>
/// sha256 fingerprint of a template's graph (nodes geometry + per-side endpoints + decisions), independent of ID_EVENTO.
/// </summary>
public static class WorkflowVersion
{
    public static string Compute(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, int templateId, bool withLocks)
    {
        // Only one of two fixed strings is interpolated into the three queries.
        var hint = withLocks ? "WITH (UPDLOCK, HOLDLOCK)" : "";
        var steps = conn.Query(
            $@"SELECT ID_STEP, RTRIM(ISNULL(BLOCKTYPE,'')) BT, ISNULL(STEP_DESCRIPTION,'') D,
                      ISNULL(X,0) X, ISNULL(Y,0) Y, ISNULL(WIDTH,0) W, ISNULL(HEIGHT,0) H,
                      RTRIM(ISNULL(MULTIPLE,'')) M, RTRIM(ISNULL(EXECUTOR_TYPE,'')) ET
               FROM WKF_STEPS {hint}
               WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL
               ORDER BY ID_STEP", new { t = templateId }, tx).Select(r => ((IDictionary<string, object>)r).AsDict()).ToList();
        var results = conn.Query(
            $@"SELECT ID_RESULT, ID_STEP, ISNULL(RESULT_DESCRIPTION,'') D
               FROM WKF_RESULTS {hint}
               WHERE ID_TEMPLATE_EVENTO = @t
               ORDER BY ID_RESULT", new { t = templateId }, tx).Select(r => ((IDictionary<string, object>)r).AsDict()).ToList();
        // Nulls are replaced in SQL so every column renders as text, e.g. a null TO_POINT_INDEX
        // hashes as -1.
        var flows = conn.Query(
            $@"SELECT ID_FLOW, ID_STEP, ISNULL(ID_NEXT_STEP,0) NS, ISNULL(ID_RESULT,0) R,
                      RTRIM(ISNULL(IS_START,'')) ST, RTRIM(ISNULL(IS_STOP,'')) SP,
                      ISNULL(POINTS,'') P, ISNULL(FROM_POINT_INDEX,-1) FPI, ISNULL(TO_POINT_INDEX,-1) TPI
               FROM WKF_FLOW {hint}
               WHERE ID_TEMPLATE_EVENTO = @t AND ID_EVENTO IS NULL
               ORDER BY ID_FLOW", new { t = templateId }, tx).Select(r => ((IDictionary<string, object>)r).AsDict()).ToList();
        // One line per row, tagged S|, R| or F|, with values comma-joined in the fixed column
        // order given below.
        var sb = new StringBuilder();
        foreach (var n in steps) sb.Append("S|").Append(Join(n, "ID_STEP", "BT", "D", "X", "Y", "W", "H", "M", "ET")).Append('\n');
        foreach (var n in results) sb.Append("R|").Append(Join(n, "ID_RESULT", "ID_STEP", "D")).Append('\n');
        foreach (var n in flows) sb.Append("F|").Append(Join(n, "ID_FLOW", "ID_STEP", "NS", "R", "ST", "SP", "P", "FPI", "TPI")).Append('\n');
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // lowercase hex
        var hex = new StringBuilder(hash.Length * 2);
        // Each byte becomes its high then low nibble, e.g. 0xA3 gives "a3", for 64 characters in
        // all.
        foreach (var b in hash) { hex.Append("0123456789abcdef"[b >> 4]).Append("0123456789abcdef"[b & 15]); }
        return hex.ToString();
    }

    /// <summary>
    /// A missing or null column renders as an empty string; the invariant culture keeps number
    /// formatting independent of server locale.
    /// </summary>
    private static string Join(IDictionary<string, object?> row, params string[] cols)
        => string.Join(",", cols.Select(c => row.TryGetValue(c, out var v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : ""));
}
