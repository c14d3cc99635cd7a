namespace Syrilio.Progetti;

/// <summary>
/// One project row of the tree query: the project, its parent, its priority colour and how the
/// current user stands to it (responsabile, or one of its interfacce).
/// </summary>
public sealed record ProgettoTreeRow(
    int Id, int? ParentId, string Cod, string Descr, bool Closed, int? ColorePriorita,
    bool IsResponsabile, bool IsInterfaccia, int? IdTipoProgetto);

/// <summary>
/// Builds the project tree the user sees. With the global view every project is shown and can be
/// opened. Otherwise only the projects the user leads or takes part in are openable; with the
/// project structure option their ancestors are shown too, grayed, so the tree keeps its shape,
/// and without it the openable projects hang from the nearest shown ancestor (or the root).
/// </summary>
public static class ProgettiTreeVisibility
{
    public static List<ProgettoNode> BuildNodes(IReadOnlyList<ProgettoTreeRow> rows, bool globalView, bool struttura)
    {
        var byId = rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        bool Openable(ProgettoTreeRow r) => globalView || r.IsResponsabile || r.IsInterfaccia;

        var shown = new HashSet<int>(byId.Values.Where(Openable).Select(r => r.Id));
        if (!globalView && struttura)
        {
            foreach (var id in shown.ToList())
            {
                // Climb the parents; Add returns false on a node already shown, which also stops a
                // parent cycle.
                for (var p = byId[id].ParentId; p is int pid && byId.ContainsKey(pid) && shown.Add(pid);)
                    p = byId[pid].ParentId;
            }
        }

        int? ShownParent(ProgettoTreeRow r)
        {
            var seen = new HashSet<int> { r.Id };
            for (var p = r.ParentId; p is int pid && byId.ContainsKey(pid) && seen.Add(pid); p = byId[pid].ParentId)
                if (shown.Contains(pid)) return pid;
            return null;
        }

        var parents = byId.Values.Where(r => shown.Contains(r.Id)).ToDictionary(r => r.Id, ShownParent);
        var withChildren = parents.Values.OfType<int>().ToHashSet();
        return byId.Values.Where(r => shown.Contains(r.Id)).Select(r =>
        {
            bool canOpen = Openable(r);
            return new ProgettoNode(r.Id, parents[r.Id], r.Cod, r.Descr,
                string.IsNullOrEmpty(r.Cod) ? r.Descr : $"{r.Cod} - {r.Descr}",
                r.Closed, Organigrammi.OrganigrammiColor.ToHex(r.ColorePriorita ?? 0),
                canOpen, !canOpen, withChildren.Contains(r.Id),
                IsResponsabile: r.IsResponsabile, IdTipoProgetto: r.IdTipoProgetto);
        }).ToList();
    }
}
