using Syrilio.Common;

namespace Syrilio.Contatti;

/// <summary>Contact business rules as pure functions.</summary>
public static class ContattiRules
{
    /// <summary>Well-known ICO that marks a contact as the assistant.</summary>
    public const int AssistantIco = 1000;

    /// <summary>Field validation: name or surname required, and the declared maximum lengths.</summary>
    public static void Validate(ContattoForm f)
    {
        // A field of only whitespace counts as absent, so one of the two must hold a visible
        // character; the length checks below still run on the raw strings.
        if (string.IsNullOrWhiteSpace(f.Nome) && string.IsNullOrWhiteSpace(f.Cognome))
            throw ApiException.Validation("nome", "Indica almeno il nome o il cognome");
        // Limits count UTF-16 code units, not characters: a 50-unit name may hold fewer visible
        // letters. Null always passes.
        RequireMax(f.Nome, 50, "nome");
        RequireMax(f.Cognome, 50, "cognome");
        RequireMax(f.Titolo, 25, "titolo");
        RequireMax(f.Ruolo, 25, "ruolo");
        RequireMax(f.Telefono, 25, "telefono");
        RequireMax(f.TelAbitazione, 25, "telAbitazione");
        RequireMax(f.Cellulare, 25, "cellulare");
        RequireMax(f.Fax, 25, "fax");
        RequireMax(f.Email, 120, "email");
        RequireMax(f.Note, 255, "note");
    }

    private static void RequireMax(string? value, int max, string field)
    {
        if (value != null && value.Length > max)
            throw ApiException.Validation(field, $"Massimo {max} caratteri");
    }

    /// <summary>
    /// Org-chart cycle check: when moving contact
    /// <paramref name="movingId"/> under <paramref name="newParentId"/>, the new parent cannot be
    /// its own descendant, since that would close a cycle. NULL parent is the root of the tree.
    /// </summary>
    /// <param name="contacts">Mapping Id → IdPadre of all the account's contacts.</param>
    public static void RequireNoCycle(IReadOnlyList<(int Id, int? IdPadre)> contacts, int movingId, int? newParentId)
    {
        // Moving to the root can never close a cycle.
        if (newParentId is null)
            return;
        if (newParentId.Value == movingId)
            throw ApiException.Validation("idPadre", "Un contatto non può essere il responsabile di sé stesso");

        // Children index built from the whole account, so the walk below follows the current tree,
        // not the proposed one.
        var children = new Dictionary<int, List<int>>();
        foreach (var (id, parent) in contacts)
            if (parent is int p)
                (children.TryGetValue(p, out var list) ? list : children[p] = []).Add(id);

        // The descendants of movingId include the target parent iff the move forms a cycle.
        var visited = new HashSet<int> { movingId };
        var stack = new Stack<int>();
        stack.Push(movingId);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!children.TryGetValue(node, out var subs))
                continue;
            foreach (var sub in subs)
            {
                // Finding the target anywhere under movingId means movingId would become its own
                // ancestor.
                if (sub == newParentId.Value)
                    throw ApiException.Validation("idPadre", "Spostamento non valido: creerebbe un ciclo nell'organigramma");
                if (visited.Add(sub))
                    stack.Push(sub);
            }
        }
    }

    /// <summary>
    /// Acyclicity of a complete org chart (every node once, NULL parent = root): walking from a
    /// node must always reach the root. Moves that are each fine on their own can close a cycle
    /// together, so applying <see cref="RequireNoCycle"/> one node at a time is not enough;
    /// <paramref name="nodes"/> is the **desired** state after all the ops.
    /// </summary>
    public static void RequireTreeAcyclic(IReadOnlyList<(int Id, int? IdPadre)> nodes)
    {
        // A duplicate Id keeps the last parent given; a parent that is not among the nodes ends
        // the walk as if it were the root.
        var parentOf = new Dictionary<int, int?>();
        foreach (var (id, parent) in nodes)
            parentOf[id] = parent;
        foreach (var (id, _) in nodes)
        {
            // Each start walks its own chain, so cost is up to n steps per node, n² in all for a
            // deep chain.
            var seen = new HashSet<int>();
            int? cur = id;
            while (cur is int c)
            {
                // Revisiting a node before reaching NULL means the chain loops, e.g. 1→2→3→1.
                if (!seen.Add(c))
                    throw ApiException.Validation("nodes", "Struttura non valida: ciclo nell'organigramma");
                cur = parentOf.TryGetValue(c, out var p) ? p : null;
            }
        }
    }
}
