/*
 * Tests `OrganigrammiRules` and `OrganigrammiColor`. The rules cover refusing cycles when a node
 * moves or a diagram is saved, and renumbering siblings. The colour code converts between hex
 * strings and stored integers. Refusals surface as `ApiException`.
 */
using Syrilio.Common;
using Syrilio.Organigrammi;
using Xunit;

namespace Syrilio.Tests.Organigrammi;

public class OrganigrammiRulesTests
{
    // 1 > 2 > 3, and 4 at the root.
    static readonly List<(int Id, int? ParentId)> Tree = [(1, null), (2, 1), (3, 2), (4, null)];

    [Theory]
    [InlineData(1, 3)]   // under its own grandchild
    [InlineData(2, 2)]   // under itself
    public void Moving_a_node_under_itself_or_a_descendant_is_refused(int moving, int newParent) =>
        Assert.Throws<ApiException>(() => OrganigrammiRules.RequireNoCycle(Tree, moving, newParent));

    [Fact]
    public void Moving_a_node_elsewhere_is_allowed() => OrganigrammiRules.RequireNoCycle(Tree, 3, 4);

    [Fact]
    public void A_saved_diagram_with_a_parent_loop_is_refused() =>
        Assert.Throws<ApiException>(() => OrganigrammiRules.RequireTreeAcyclic([(1, 2), (2, 1)]));

    [Fact]
    public void NormalizeSeq_renumbers_siblings_in_seq_then_list_order()
    {
        // Trace: node 1 is the only root, so its 4 becomes 0. Its children have seq 9, 5 and 5.
        // Sorting by seq, with ties in list order, gives 3, 4, 2, which are numbered 0, 1, 2. The
        // result in list order is 0, 2, 0, 1.
        var nodes = OrganigrammiRules.NormalizeSeq(
        [
            new GraficoNodeForm(1, 10, null, false, 4),
            new GraficoNodeForm(2, 11, 1, false, 9),
            new GraficoNodeForm(3, 12, 1, false, 5),
            new GraficoNodeForm(4, 13, 1, false, 5),
        ]);
        Assert.Equal([0, 2, 0, 1], nodes.Select(n => n.Seq));
    }

    /// <summary>
    /// "#996633" stores as 0x00336699, with the red and blue bytes swapped. Null stores as `White`,
    /// which reads back as "#FFFFFF".
    /// </summary>
    [Theory]
    [InlineData("#996633", 0x00336699)]
    [InlineData(null, OrganigrammiColor.White)]
    public void Colours_are_stored_as_bgr(string? hex, int stored)
    {
        Assert.Equal(stored, OrganigrammiColor.FromHex(hex));
        Assert.Equal(hex ?? "#FFFFFF", OrganigrammiColor.ToHex(stored));
    }

    /// <summary>
    /// Five hex digits is not a valid colour.
    /// </summary>
    [Fact]
    public void A_malformed_colour_is_a_validation_error() =>
        Assert.Throws<ApiException>(() => OrganigrammiColor.FromHex("#12345"));
}
