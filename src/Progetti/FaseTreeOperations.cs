using Syrilio.Common;

namespace Syrilio.Progetti;

// Pura business logic dell'albero delle fasi WBS: rinumerazione
// (Renumber), vincolo di spostamento (ValidateMove) e calcolo
// dell'avanzamento automatico (AvanzamentoAuto).
// Non I/O: l'endpoint carica i nodi da DB, applica il risultato e persiste.
public static class FaseTreeOperations
{
    public sealed record FaseNode(
        int Id, int? ParentId, int Sequenza, bool IsDefault = false);

    public sealed record FaseNumber(
        int Id, int Sequenza, int Livello, string CodFase);

    // Livello: radici a 0, ogni discendente a padre+1.
    // CodFase: numero dotted per path di posizioni tra fratelli; scendendo
    // di ramo i contatori dei livelli più profondi vengono rimossi.
    // Sequenza parte da 1 e incrementa a ogni fase; le fasi predefinite
    // restano fuori dalla numerazione ma i loro figli vengono visitati.
    // L'ordine tra fratelli segue la sequenza originale.
    public static IReadOnlyList<FaseNumber> Renumber(IReadOnlyList<FaseNode> nodes)
    {
        var ids = nodes.Select(n => n.Id).ToHashSet();
        var roots = new List<FaseNode>();
        var childrenOf = new Dictionary<int, List<FaseNode>>();
        foreach (var node in nodes)
        {
            // A parent id missing from the list makes the node a root, so a partial load still
            // gets numbered instead of being dropped.
            if (node.ParentId is { } parentId && ids.Contains(parentId))
            {
                if (!childrenOf.TryGetValue(parentId, out var children))
                {
                    childrenOf[parentId] = children = [];
                }
                children.Add(node);
            }
            else
            {
                roots.Add(node);
            }
        }

        var result = new List<FaseNumber>(nodes.Count);
        var livello = new List<int>();
        var sequenza = 0;

        void Visit(FaseNode node, int depth)
        {
            if (!node.IsDefault)
            {
                // Leaving a deeper branch drops its counters, so after 1.2.3 the next sibling of
                // 1.2 becomes 1.3 rather than 1.3.3.
                if (livello.Count > depth + 1)
                {
                    livello.RemoveRange(depth + 1, livello.Count - depth - 1);
                }

                // A child of a default phase sits one level deeper than any numbered ancestor, so
                // missing levels are padded with 0, giving codes like 0.1.
                while (livello.Count < depth + 1)
                {
                    livello.Add(0);
                }

                // Default phases never reach this point, so they consume no counter and no
                // sequence number, and the result can be shorter than the input.
                livello[depth]++;
                var codFase = string.Join(
                    ".", livello.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                result.Add(new FaseNumber(node.Id, ++sequenza, depth, codFase));
            }

            if (childrenOf.TryGetValue(node.Id, out var children))
            {
                // OrderBy is stable, so siblings with equal Sequenza keep their input order.
                foreach (var child in children.OrderBy(n => n.Sequenza))
                {
                    Visit(child, depth + 1);
                }
            }
        }

        foreach (var root in roots.OrderBy(n => n.Sequenza))
        {
            Visit(root, 0);
        }

        return result;
    }

    public enum MoveMode { Child, Sibling }

    public static IReadOnlyList<FaseNode> ValidateMove(
        int sourceId, int targetId, MoveMode mode, IReadOnlyList<FaseNode> tree)
    {
        var byId = tree.ToDictionary(n => n.Id);
        if (!byId.TryGetValue(sourceId, out var source))
        {
            throw ApiException.NotFound("Fase non trovata");
        }

        if (!byId.TryGetValue(targetId, out var target))
        {
            throw ApiException.Validation("idFaseTarget", "Fase di destinazione non trovata");
        }

        if (source.IsDefault)
        {
            throw ApiException.Validation("idFase", "La fase predefinita del progetto non può essere spostata");
        }

        if (targetId == sourceId)
        {
            throw ApiException.Validation("idFaseTarget", "Impossibile spostare una fase su sé stessa");
        }

        if (target.IsDefault)
        {
            throw ApiException.Validation(
                "idFaseTarget", "Impossibile usare la fase predefinita del progetto come destinazione");
        }

        if (mode == MoveMode.Child && source.ParentId == targetId)
        {
            throw ApiException.Validation("idFaseTarget", "La fase si trova già nella destinazione scelta");
        }

        // risalendo dalla destinazione fino a una radice, il percorso non
        // può passare per la fase da spostare
        var visited = new HashSet<int>();
        FaseNode? step = target;
        // The visited set stops the climb if the stored parent links already form a loop, which
        // would otherwise spin forever.
        while (step is not null && visited.Add(step.Id))
        {
            if (step.Id == sourceId)
            {
                throw ApiException.Validation(
                    "idFaseTarget", "Impossibile spostare una fase sotto un suo discendente");
            }

            // A dangling parent id ends the climb as if a root had been reached.
            step = step.ParentId is { } parentId && byId.TryGetValue(parentId, out var next) ? next : null;
        }

        // Only the source and target change. Giving the source the target's old Sequenza and
        // pushing the target to +1 puts the source first; other siblings are not shifted, so equal
        // values can follow until Renumber runs.
        return tree.Select(n => mode switch
        {
            MoveMode.Child when n.Id == sourceId => n with { ParentId = targetId },
            MoveMode.Sibling when n.Id == sourceId => n with
            {
                ParentId = target.ParentId,
                Sequenza = target.Sequenza
            },
            MoveMode.Sibling when n.Id == targetId => n with { Sequenza = target.Sequenza + 1 },
            _ => n
        }).ToList();
    }

    // Avanzamento automatico: ore previste arrotondate a 0 decimali pari a 0
    // -> 0; consuntivate arrotondate >= previste arrotondate -> 99;
    // altrimenti la percentuale consuntivate / previste arrotondata alle unità.
    public static int AvanzamentoAuto(decimal orePrevTot, decimal oreConsuntivate)
    {
        var arrPrev = (int)Math.Round(orePrevTot, MidpointRounding.ToEven);
        if (arrPrev == 0)
        {
            return 0;
        }

        // Hours are compared after rounding, so with 10 planned, 9.6 consumed already yields 99.
        // The value is capped at 99, and 100 is never produced here.
        if ((int)Math.Round(oreConsuntivate, MidpointRounding.ToEven) >= arrPrev)
        {
            return 99;
        }

        // The ratio uses the unrounded totals: 7 of 9 hours gives 77.78, which becomes 78.
        return (int)RoundValueZeroDecimals(oreConsuntivate / orePrevTot * 100m);
    }

    // Arrotondamento simmetrico a 0 decimali sul valore assoluto (la frazione
    // .5 arrotonda via dallo zero), dopo un arrotondamento preliminare a 4
    // decimali; il segno viene riapplicato al risultato.
    private static decimal RoundValueZeroDecimals(decimal value)
    {
        var positive = value >= 0m;
        // The 4-decimal pre-rounding decides the half-way case, so 12.49996 becomes 12.5000 and
        // then 13.
        var abs = Math.Round(Math.Abs(value), 4, MidpointRounding.ToEven);
        var truncated = decimal.Truncate(abs);
        var rounded = abs - truncated < 0.5m ? truncated : truncated + 1m;
        return positive ? rounded : -rounded;
    }
}
