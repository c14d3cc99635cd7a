using Syrilio.Menu;

namespace Syrilio.Menu;

/// <summary>
/// Pure projection of the flat <see cref="MenuRow"/> list into the menu forest:
/// <list type="bullet">
/// <item>IsRootFolder → a root-level leaf, with its own BeginGroup from
///   START_GROUP;</item>
/// <item>otherwise → grouped under a folder node per ID_FOLDER; within a
///   folder the leaves are ordered by MENU_SEQ, then by module name.</item>
/// </list>
/// The root level is sorted by FOLDER_SEQ, then MENU_SEQ, then name.
/// </summary>
public static class MenuTreeBuilder
{
    public static IReadOnlyList<MenuNode> Build(IReadOnlyList<MenuRow> rows)
    {
        // (Seq, MenuSeq, Name, Node) entries collected, then sorted and flattened.
        var rootLevel = new List<(int Seq, int MenuSeq, string Name, MenuNode Node)>();

        // 1. Root-level leaves (IsRootFolder): BeginGroup from START_GROUP,
        //    ordered under their own FOLDER_SEQ.
        foreach (var leaf in rows.Where(r => r.IsRootFolder))
            rootLevel.Add((leaf.FolderSeq, leaf.MenuSeq, leaf.ModuleName, Leaf(leaf, beginGroup: leaf.StartGroup)));

        // 2. One folder node per ID_FOLDER holding the non-root leaves;
        //    the folder's BeginGroup comes from START_GROUP.
        foreach (var folder in rows.Where(r => !r.IsRootFolder).GroupBy(r => r.IdFolder))
        {
            // The children are sorted by MENU_SEQ and then by name, ignoring case. If two leaves
            // have the same sequence number, alphabetical order decides. For example, leaves with
            // MENU_SEQ 2 "beta" and 2 "Alpha" come out as Alpha, then beta.
            var children = folder
                .OrderBy(r => r.MenuSeq)
                .ThenBy(r => r.ModuleName, StringComparer.OrdinalIgnoreCase)
                .Select(r => Leaf(r, beginGroup: false))
                .ToList();
            // Folder-level fields are taken from the group's first row, in query order. This
            // assumes every row of one ID_FOLDER carries the same folder description, sequence,
            // icon and START_GROUP. If rows disagree, the folder takes whichever row came first.
            var first = folder.First();
            rootLevel.Add((
                first.FolderSeq,
                int.MinValue,   // folders first at equal FOLDER_SEQ
                first.FolderDescr,
                new MenuNode(
                    Id: FormattableString.Invariant($"folder-{folder.Key}"),
                    Text: first.FolderDescr,
                    // A folder's icon is FOLDER_ICON_INDEX.
                    IconIndex: first.FolderIconIndex,
                    WebIcon: first.FolderWebIcon, HasOwnIcon: false,
                    KordApp: null, SubKordApp: null, IdApplicazione: null, WebUrl: null,
                    BeginGroup: first.StartGroup,
                    IsRoot: false,
                    Items: children)));
        }

        // Folders use int.MinValue as their MenuSeq, so at equal FOLDER_SEQ a folder sorts ahead
        // of every root leaf. For example, a folder at seq 3 and a root leaf at (3, 0) come out as
        // the folder, then the leaf.
        return rootLevel
            .OrderBy(e => e.Seq).ThenBy(e => e.MenuSeq)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => e.Node)
            .ToList();
    }

    /// <summary>
    /// Leaves never have children. The caller decides BeginGroup: root leaves take START_GROUP, and
    /// leaves inside a folder always get false.
    /// </summary>
    private static MenuNode Leaf(MenuRow r, bool beginGroup) => new(
        Id: LeafId(r),
        Text: r.ModuleName,
        // A leaf's icon is MENU_ICON_INDEX.
        IconIndex: r.MenuIconIndex,
        WebIcon: r.MenuWebIcon, HasOwnIcon: r.HasOwnIcon,
        KordApp: r.KordApp, SubKordApp: r.SubKordApp,
        IdApplicazione: r.IdApplicazione,
        WebUrl: r.WebUrl,
        BeginGroup: beginGroup,
        IsRoot: r.IsRootFolder,
        Items: Array.Empty<MenuNode>());

    /// <summary>
    /// A leaf without KORD_APP is identified by IdApplicazione; one with a
    /// KORD_APP but no SUB_KORD_APP by the kord alone; a sub-module leaf by
    /// both.
    /// </summary>
    private static string LeafId(MenuRow r) => r.KordApp is null
        ? FormattableString.Invariant($"qapp-{r.IdApplicazione}")
        : r.SubKordApp is null
            ? FormattableString.Invariant($"mod-{r.KordApp}")
            : FormattableString.Invariant($"mod-{r.KordApp}-{r.SubKordApp}");
}
