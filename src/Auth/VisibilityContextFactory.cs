/*
 * Builds the current user's visibility context in two steps. One database round trip returns three
 * result sets, and a pure function then turns them into flags. The Sql text and the read order in
 * Create must stay aligned: scope flag first, then employee id, then privilege rows for the listed
 * KORD_APP values.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using static Syrilio.Config.DapperExtensions;

namespace Syrilio.Auth;

/// <summary>
/// Costruisce il contesto di visibilità dell'utente corrente con un'unica query multipla:
/// flag di scope, dipendente e privilegi.
/// </summary>
public sealed class VisibilityContextFactory
{
    private readonly CurrentUser _current;
    private readonly IDbConnectionFactory _db;

    public VisibilityContextFactory(CurrentUser current, IDbConnectionFactory db)
    {
        _current = current;
        _db = db;
    }

    /// <summary>
    /// Opens and disposes its own connection; the overload below works on a connection owned by the
    /// caller.
    /// </summary>
    public VisibilityContext Create()
    {
        using var conn = _db.Create();
        return Create(conn);
    }

    public VisibilityContext Create(IDbConnection conn)
    {
        var idUtente = _current.RequireUser().Id;
        using var g = conn.QueryMultiple(VisibilityPrivileges.Sql, new { idUtente });

        // Reads must follow the result-set order of Sql. An empty first or second set yields null,
        // which Build turns into an inactive scope flag and an employee id of 0.
        var scopeFlag = g.ReadFirstOrDefault<string>();
        var idDipendente = g.ReadFirstOrDefault<int?>();
        // Each dynamic row is copied into a plain dictionary, so Build works on ordinary rows and
        // needs no database.
        var privilegeRows = g.Read().Select(r => (IDictionary<string, object>)(Dictionary<string, object>)((IDictionary<string, object?>)r).AsDict()).ToList();

        return VisibilityPrivileges.Build(idUtente, scopeFlag, idDipendente, privilegeRows);
    }
}

/// <summary>Il secondo passo di <see cref="VisibilityContextFactory"/>: puro, così è testabile senza DB.</summary>
internal static class VisibilityPrivileges
{
    /// <summary>I KORD_APP di cui si leggono i privilegi.</summary>
    internal static readonly int[] Kords = { 5, 7, 12, 14, 22, 38 };

    /// <summary>
    /// Dalle righe dei privilegi vale la prima per ogni KORD_APP; un KORD_APP assente vale
    /// (false, false). Il flag di scope è attivo solo se vale 'Y'.
    /// </summary>
    internal static VisibilityContext Build(
        int idUtente, string? scopeFlag, int? idDipendente, IEnumerable<IDictionary<string, object>> privilegeRows)
    {
        var byKord = new Dictionary<int, (bool p1, bool p2)>();
        foreach (var r in privilegeRows)
        {
            var kord = Cols.IntOr(r, "KORD_APP", -1);
            if (!byKord.ContainsKey(kord)) byKord[kord] = (Cols.IsY(r, "PRIV_PERS1"), Cols.IsY(r, "PRIV_PERS2"));
        }

        static (bool P1, bool P2) Of(int kord, Dictionary<int, (bool p1, bool p2)> m)
            => m.TryGetValue(kord, out var v) ? v : (false, false);

        // Projects and organisation combine Pers1 or Pers2. For example, a 38 row with only
        // PRIV_PERS2 set and no 22 row give project access true and all three organisation flags
        // false.
        var progetti = Of(38, byKord);
        var organizzazione = Of(22, byKord);
        // The scope flag is trimmed and compared without case, so " y " counts as active while
        // null or any other value does not. Apps 5, 7, 12 and 14 contribute only their Pers1 flag.
        return new VisibilityContext(
            idUtente, idDipendente ?? 0,
            Of(5, byKord).P1, Of(7, byKord).P1,
            string.Equals(scopeFlag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase),
            Of(14, byKord).P1,
            progetti.P1 || progetti.P2,
            Of(12, byKord).P1,
            organizzazione.P1 || organizzazione.P2,
            organizzazione.P1,
            organizzazione.P2);
    }

    /// <summary>
    /// Tre result set in una sola chiamata: flag di scope, dipendente dell'utente e privilegi per
    /// i KORD_APP di <see cref="Kords"/>.
    /// </summary>
    internal static readonly string Sql =
        "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1;\n" +
        "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente;\n" +
        "SELECT A.KORD_APP, P.PRIV_PERS1, P.PRIV_PERS2\r\n" +
        "            FROM NGT_PRIVILEGI P\r\n" +
        "            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE\r\n" +
        "            WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP IN (" +
        string.Join(", ", Kords.Select(k => k.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")";
}
