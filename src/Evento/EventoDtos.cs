using System.Collections.Generic;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;

namespace Syrilio.Evento;

/// <summary>Voce di tipologia per il catalogo lookup di un evento.</summary>
public sealed record CostoTipoItem(int Id, string Descr, bool GestOre, bool Articolo, double CostoUnitario, string CodUm)
{
    /// <summary>
    /// A missing ID becomes 0 and a missing unit cost becomes 0, so a row never fails to map
    /// because of those columns.
    /// </summary>
    public static CostoTipoItem FromRow(IDictionary<string, object?> r) => new(
        Cols.IntOr(r, "ID", 0),
        Cols.Str(r, "DESCR"),
        Cols.IsY(r, "GEST_ORE"),
        Cols.IsY(r, "ARTICOLO"),
        Cols.Dbl(r, "COSTO_UNITARIO") ?? 0,
        Cols.Str(r, "COD_UM"));
}

/// <summary>Bundle di liste di lookup per l'editing evento.</summary>
public sealed record EventoLookups(
    List<LookupItem> Ambiti,
    List<ModelloTipologiaItem> Tipologie,
    List<LookupItem> Utenti,
    List<LookupItem> Dipendenti,
    List<CostoTipoItem> TipiCosto);

/// <summary>Bundle di liste di lookup per le disposizioni/attività.</summary>
public sealed record DisposizioniLookups(
    List<LookupItem> TipiAttivita,
    List<LookupItem> Dipendenti,
    List<LookupItem> Funzioni);

/// <summary>Voce della ricerca notifiche (ID, DESCR, EMAIL).</summary>
public sealed record NotificaSearchItem(int Id, string Descr, string Email);

/// <summary>Vista della quick-view informativa di un record: evento +
/// stati applicabili all'evento come ID/DESCR.</summary>
public sealed record EventoPublicInfoView(
    string Guid,
    int? StatusId,
    string? StatusDescr,
    string? Notes,
    int ModelloId,
    bool CanEdit,
    IReadOnlyList<LookupItem> Statuses);

/// <summary>Packed-probe del modulo eventi: 1 round-trip per predicate-check su N id.</summary>
public static class EventoOpenProbe
{
    /// <summary>Kord degli eventi.</summary>
    private const int KordEventi = 14;

    /// <summary>Soglia di chunking IN-list per stare sotto ai 2100 parametri TDS di SQL Server.</summary>
    private const int Chunk = 1000;

    /// <summary>Gli id in <paramref name="eventoIds"/> che l'utente può aprire.
    /// Un SELECT con il predicato di visibilità per chunk.</summary>
    public static HashSet<int> OpenableAmong(System.Data.IDbConnection conn, IEnumerable<int> eventoIds,
        int userId)
    {
        // Ids of zero or below are dropped and duplicates removed before querying, so an empty or
        // all-invalid input issues no query and returns an empty set.
        var ids = eventoIds.Where(id => id > 0).Distinct().ToList();
        var found = new HashSet<int>();
        // Each chunk holds at most 1000 ids, which Dapper expands into one parameter each; with
        // uid and kord that keeps every command under the 2100-parameter limit. For example, 2500
        // ids run three queries of 1000, 1000 and 500.
        foreach (var chunk in ids.Chunk(Chunk))
        {
            // Results from all chunks are merged into one set, so the answer does not depend on
            // how the ids were split.
            found.UnionWith(conn.Query<int>(OpenableAmongSql,
                new { ids = chunk, userId, kord = KordEventi }));
        }
        return found;
    }

    /// <summary>SQL single: 1 se l'utente può aprire l'evento @id, 0 altrimenti; bind @id, @userId e @kord.</summary>
    public static readonly string CanOpenSql = RecordOpenRule.CanOpenItemSql;

    /// <summary>SQL bulk: EVA_TESTATA_EVENTO.ID_EVENTO openable, con il predicato
    /// fornito da RecordOpenRule.CanOpenItemCondition.</summary>
    public static readonly string OpenableAmongSql =
        "SELECT E.ID_EVENTO FROM EVA_TESTATA_EVENTO E WHERE E.ID_EVENTO IN @ids AND ("
        + RecordOpenRule.CanOpenItemCondition("E.ID_EVENTO") + ")";
}
