using Syrilio.Common;

namespace Syrilio.Organigrammi;

public sealed record OrgNode(int Id, int? IdPadre, int Seq, int IdFunzione,
    string Cod, string Descr, string Color, bool IsAssistant, bool VisualizzaMembri,
    IReadOnlyList<string> Members, int MembersCount);

public static class OrganigrammiRules
{
    public const int MaxDescr = 120;
    public const int TeamNone = 0, TeamLine = 1, TeamStaff = 2;

    public static void ValidateDescr(string? descr)
    {
        // Blank or whitespace-only text is rejected before the length check, so the null-forgiving
        // dereference below never sees null.
        if (string.IsNullOrWhiteSpace(descr)) throw ApiException.Validation("descr", "La descrizione è obbligatoria");
        // The limit applies to the trimmed text, so surrounding spaces don't count toward
        // MaxDescr.
        if (descr!.Trim().Length > MaxDescr) throw ApiException.Validation("descr", $"Massimo {MaxDescr} caratteri");
    }

    /// <summary>
    /// Impedisce che spostare il nodo <paramref name="movingId"/> sotto
    /// <paramref name="newParentId"/> crei un ciclo (il nuovo padre non deve
    /// essere un discendente del nodo spostato). <paramref name="nodes"/> è la
    /// lista (Id, IdPadre) dell'albero prima dello spostamento.
    /// </summary>
    public static void RequireNoCycle(IReadOnlyList<(int Id, int? ParentId)> nodes, int movingId, int? newParentId)
    {
        // Moving a node to the root can never create a cycle.
        if (newParentId is null) return;
        if (newParentId == movingId) throw ApiException.Validation("idPadre", "Un nodo non può essere figlio di sé stesso");

        // Nodes without a parent get no entry here. The walk below only follows parent-to-child
        // links.
        var children = new Dictionary<int, List<int>>();
        foreach (var (id, parent) in nodes)
            if (parent is { } p) (children.TryGetValue(p, out var l) ? l : children[p] = []).Add(id);

        // The seen set stops the walk from looping forever if the input already contains a cycle.
        var seen = new HashSet<int> { movingId };
        var stack = new Stack<int>();
        stack.Push(movingId);
        while (stack.Count > 0)
        {
            if (!children.TryGetValue(stack.Pop(), out var kids)) continue;
            foreach (var k in kids)
            {
                // Reaching the new parent from the moved node means it is a descendant, so
                // attaching the node under it would close a loop.
                if (k == newParentId) throw ApiException.Validation("idPadre", "Spostamento non valido: creerebbe un ciclo");
                if (seen.Add(k)) stack.Push(k);
            }
        }
    }

    /// <summary>
    /// Garantisce l'assenza di cicli nell'intero albero: risalendo dai nodi si
    /// dovrebbe raggiungere una radice senza mai rincontrare un nodo già
    /// visitato.
    /// </summary>
    public static void RequireTreeAcyclic(IReadOnlyList<(int Id, int? ParentId)> nodes)
    {
        // A duplicate Id keeps the last parent listed.
        var parentById = new Dictionary<int, int?>();
        foreach (var (id, parent) in nodes) parentById[id] = parent;

        // Each start node gets a fresh path set, so cost grows with node count times depth.
        foreach (var (startId, _) in nodes)
        {
            var path = new HashSet<int>();
            int? cur = startId;
            while (cur is { } id)
            {
                if (!path.Add(id))
                    throw ApiException.Validation("nodes", "Struttura non valida: ciclo tra i nodi");
                // A parent missing from the list is treated as the end of the chain, like a root.
                cur = parentById.TryGetValue(id, out var p) ? p : null;
            }
        }
    }

    /// <summary>
    /// Rinumera Seq come 0..n-1 per ciascun padre, nell'ordine del vecchio Seq
    /// (a parità, nell'ordine originale della lista); gli altri campi del
    /// GraficoNodeForm restano invariati.
    /// </summary>
    public static IReadOnlyList<GraficoNodeForm> NormalizeSeq(IReadOnlyList<GraficoNodeForm> nodes)
    {
        var nextByParent = new Dictionary<int, int>();
        var sorted = new List<(GraficoNodeForm N, int OrigIndex)>();
        for (int i = 0; i < nodes.Count; i++) sorted.Add((nodes[i], i));
        // Ties on Seq keep list order, for example Seq 5,5,9 under one parent become 0,1,2.
        sorted = sorted
            .OrderBy(x => x.N.Seq)
            .ThenBy(x => x.OrigIndex)
            .ToList();

        var result = new GraficoNodeForm[nodes.Count];
        foreach (var (n, orig) in sorted)
        {
            // All root nodes share the int.MinValue key and are numbered as one group.
            var pk = n.ParentKey ?? int.MinValue;
            var s = nextByParent.TryGetValue(pk, out var c) ? c : 0;
            nextByParent[pk] = s + 1;
            // Writing back at the original index keeps the output in input order; only Seq
            // changes.
            result[orig] = n with { Seq = s };
        }
        return result;
    }
}
