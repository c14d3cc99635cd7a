using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;

namespace Syrilio.Cdata;

/// <summary>Voce del catalogo di un tipo modulo: id + descrizione.</summary>
public sealed record CdataLookupItem(int Id, string Descr);

/// <summary>Pagina del catalogo elementi di un tipo modulo (server-side
/// search/paginazione).</summary>
/// <param name="Items">Solo la pagina richiesta.</param>
/// <param name="TotalCount">Risultati totali del filtro (per la paginazione).</param>
public sealed record CdataLookupPage(IReadOnlyList<CdataLookupItem> Items, int TotalCount);

/// <summary>Catalogo elementi di un tipo modulo per il campo CData modulo:
/// ricerca e paginazione interrogano il DB.</summary>
public sealed class CdataLookupRepository
{
    /// <summary>Take massimo quando il chiamante non limita: nessun troncamento.
    /// Un take esplicito ha la precedenza.</summary>
    public const int MaxTake = int.MaxValue;

    private readonly IDbConnectionFactory _db;
    public CdataLookupRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>Voci del catalogo di un tipo modulo, filtrate per la label (LIKE
    /// sottostringa) e per la visibilità dell'utente; null = kind ignoto.</summary>
    /// <param name="kind">Nome del campo ModuleKind (es. "People").</param>
    /// <param name="q">Sottostringa cercata; vuoto = tutte.</param>
    /// <param name="take">Limite delle righe restituite; &lt;= 0 = nessun limite.</param>
    public IReadOnlyList<CdataLookupItem>? Candidates(string kind, string q, int take, VisibilityContext ctx)
    {
        var d = CdataModuleLabel.DescriptorForKind(kind);
        if (d == null) return null;
        // take <= 0 becomes int.MaxValue, so TOP returns every row. Any positive take is kept as
        // is.
        take = take <= 0 ? MaxTake : (take > MaxTake ? MaxTake : take);
        var where = new List<string>();
        // This is the descriptor's fixed filter, applied before the search and visibility filters.
        if (d.PickWhere != null) where.Add(d.PickWhere);
        // The LIKE is added only for a non-blank q. The @like parameter is always passed anyway.
        if (!string.IsNullOrWhiteSpace(q)) where.Add($"{d.PickLabel} LIKE @like");
        // An empty string means no visibility restriction applies.
        var vis = ModuleVisibility.Where(d.KordApp, d.PickVisAlias, ctx);
        if (vis.Length > 0) where.Add(vis);
        var sql = $"SELECT TOP (@take) {d.PickId} AS ID, {d.PickLabel} AS DESCR FROM {d.PickFrom}" +
                  (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") +
                  $" ORDER BY {d.PickLabel}";
        using var conn = _db.Create();
        // A null q is treated as empty and is trimmed: "  ab " becomes "%ab%".
        var rows = conn.Query(sql, ctx.ParametersWith(new { take, like = "%" + (q ?? "").Trim() + "%" }));
        return rows.Select(r => { var x = ((IDictionary<string, object>)r).AsDict(); return new CdataLookupItem(Cols.IntOr(x, "ID", 0), Cols.Str(x, "DESCR")); }).ToList();
    }

    /// <summary>Pagina del catalogo ordinata per label (OFFSET/FETCH), col totale
    /// del filtro per la paginazione; null = kind ignoto.</summary>
    public CdataLookupPage? CandidatesPage(string kind, string q, int skip, int take, VisibilityContext ctx)
    {
        var d = CdataModuleLabel.DescriptorForKind(kind);
        if (d == null) return null;
        // A negative skip starts from the first row.
        skip = Math.Max(0, skip);
        // Unlike Candidates, take 0 here becomes 1 and anything over 100 becomes 100.
        take = Math.Clamp(take, 1, 100);
        var where = new List<string>();
        if (d.PickWhere != null) where.Add(d.PickWhere);
        if (!string.IsNullOrWhiteSpace(q)) where.Add($"{d.PickLabel} LIKE @like");
        var vis = ModuleVisibility.Where(d.KordApp, d.PickVisAlias, ctx);
        if (vis.Length > 0) where.Add(vis);
        var w = where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "";
        // Tie-break sull'id: l'ordinamento solo sulla label non è deterministico con
        // label ripetute e l'OFFSET/FETCH può ripetere o saltare righe tra due pagine
        // dello stesso set.
        var sql = $"SELECT COUNT_BIG(1) FROM {d.PickFrom}{w}; " +
                  $"SELECT {d.PickId} AS ID, {d.PickLabel} AS DESCR FROM {d.PickFrom}{w} " +
                  $"ORDER BY {d.PickLabel}, {d.PickId} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
        using var conn = _db.Create();
        using var multi = conn.QueryMultiple(sql, ctx.ParametersWith(new { skip, take, like = "%" + (q ?? "").Trim() + "%" }));
        // COUNT_BIG returns bigint. The checked cast throws on a count above int.MaxValue instead
        // of wrapping.
        var total = checked((int)multi.ReadSingle<long>());
        // The second result set must be read after the count, in batch order.
        var items = multi.Read().Select(r => { var x = ((IDictionary<string, object>)r).AsDict(); return new CdataLookupItem(Cols.IntOr(x, "ID", 0), Cols.Str(x, "DESCR")); }).ToList();
        return new CdataLookupPage(items, total);
    }
}
