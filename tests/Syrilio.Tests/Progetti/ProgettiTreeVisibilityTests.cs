/*
 * Checks how ProgettiTreeVisibility.BuildNodes turns flat project rows into tree nodes, for the
 * global view, for a restricted view that keeps ancestors, and for a restricted view that lifts
 * the user's projects to the root.
 */
using Syrilio.Progetti;
using Xunit;

namespace Syrilio.Tests.Progetti;

public class ProgettiTreeVisibilityTests
{
    // 1 (root) > 2 > 3, the user leads only 3; 4 is someone else's root project.
    static readonly List<ProgettoTreeRow> Rows =
    [
        new(1, null, "A", "Radice", false, null, false, false, 1),
        new(2, 1, "B", "Ramo", false, null, false, false, 1),
        new(3, 2, "C", "Foglia", true, 255, true, false, 1),
        new(4, null, "D", "Altro", false, null, false, false, 1),
    ];

    [Fact]
    public void Global_view_shows_every_project_openable()
    {
        var nodes = ProgettiTreeVisibility.BuildNodes(Rows, globalView: true, struttura: false);
        Assert.Equal([1, 2, 3, 4], nodes.Select(n => n.Id));
        Assert.All(nodes, n => Assert.True(n.CanOpen));
        // HasChildren follows from the rows: project 2 names 1 as its parent.
        Assert.True(nodes.Single(n => n.Id == 1).HasChildren);
    }

    [Fact]
    public void Restricted_view_with_structure_keeps_grayed_ancestors()
    {
        var nodes = ProgettiTreeVisibility.BuildNodes(Rows, globalView: false, struttura: true);
        // Project 4 leads to nothing the user leads, so it is dropped; 1 and 2 remain as ancestors
        // of 3, and 1 is shown grayed.
        Assert.Equal([1, 2, 3], nodes.Select(n => n.Id));
        Assert.True(nodes.Single(n => n.Id == 1).Grayed);
        var leaf = nodes.Single(n => n.Id == 3);
        Assert.True(leaf.CanOpen && leaf.Closed && leaf.IsResponsabile);
        Assert.Equal(2, leaf.ParentId);
    }

    [Fact]
    public void Restricted_view_without_structure_lifts_the_project_to_the_root()
    {
        var node = Assert.Single(ProgettiTreeVisibility.BuildNodes(Rows, globalView: false, struttura: false));
        Assert.Equal(3, node.Id);
        Assert.Null(node.ParentId);
        // The label joins the code and the description with " - ".
        Assert.Equal("C - Foglia", node.Label);
    }
}
