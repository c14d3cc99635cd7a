/*
 * Carries the calendar's project-opening flags together with a callback that reports which account
 * ids may be opened. It also offers a visibility check that can back that callback. Openable
 * splits the ids into batches, runs the visibility-filtered query once per batch and unions the
 * results.
 */
using System.Data;
using Dapper;
using Syrilio.Common.Visibility;

namespace Syrilio.Calendar;

/// <summary>
/// Funzionalità «Progetti» del calendario: flag di apertura (execute, pers1) e
/// l'insieme, valutato server-side, dei conti di cui l'utente può aprire il
/// dettaglio.
/// </summary>
public sealed record ProjectActivityNavigation(bool RegExecute, bool RegPers1,
    Func<IDbConnection, IReadOnlyCollection<int>, IReadOnlySet<int>> OpenableClienti)
{
    /// <summary>
    /// Both flags are false, and the callback returns an empty set for any connection and ids, so
    /// no account can be opened.
    /// </summary>
    public static readonly ProjectActivityNavigation None = new(false, false,
        (_, _) => new HashSet<int>());
}

/// <summary>
/// Accesso a conto dell'utente corrente per il modulo 5:
/// di un insieme di ID_CONTO elenca quali sono visibili sotto
/// ModuleVisibility.Where(5, "GA", ctx) — la visibilità, non la proprietà.
/// </summary>
public static class ProjectCustomerAccess
{
    /// <summary>
    /// Dapper expands each id into its own parameter. 1000 per batch stays below SQL Server's
    /// 2100-parameter limit, leaving room for parameters the visibility context may add.
    /// </summary>
    private const int Chunk = 1000;

    internal static string Sql(VisibilityContext ctx)
        => "SELECT GA.ID_CONTO FROM GCF_ANAGRAFICA GA WHERE GA.ID_CONTO IN @ids AND "
           + ModuleVisibility.Where(5, "GA", ctx);

    public static IReadOnlySet<int> Openable(IDbConnection conn, IReadOnlyCollection<int> ids,
        int userId, bool pers1)
    {
        var ctx = new VisibilityContext(userId, 0, pers1, false, false, false, false, false, false, false, false);
        var sql = Sql(ctx);
        var acc = new HashSet<int>();
        // Empty ids run no query and return an empty set. 2500 ids run three queries of 1000, 1000
        // and 500; the HashSet collapses duplicates.
        foreach (var part in ids.Chunk(Chunk))
            acc.UnionWith(conn.Query<int>(sql, ctx.ParametersWith(new { ids = part })));
        return acc;
    }
}
