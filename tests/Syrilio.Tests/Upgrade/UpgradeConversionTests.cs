/*
 * Checks RTF-to-HTML conversion, the parsing of diagram XML into step positions and flow
 * directions, the migration of one diagram over a scripted database, and the batch loop's count of
 * converted and failed rows.
 */
using Xunit;
using Syrilio.Upgrade;

namespace Syrilio.Tests.Upgrade;

public class UpgradeConversionTests
{
    [Fact]
    public void Rtf_becomes_html_and_plain_text_is_encoded()
    {
        var c = new RtfHtmlConverter();
        Assert.Contains("Ciao", c.ToHtmlBody(@"{\rtf1\ansi\ansicpg1252 {\b Ciao}\par}"));
        // Plain text is HTML-encoded, and its CR LF becomes a single br.
        Assert.Equal("a &lt;b&gt;<br>c", c.ToHtmlBody("a <b>\r\nc"));
        Assert.Equal("", c.ToHtmlBody(""));
    }

    [Fact]
    public void Diagram_xml_positions_are_scaled_to_grid_units()
    {
        var d = new DiagramXmlMigrator().Parse(
            "<Diagram><Block><IdStep>7</IdStep><Left>150</Left><Top>140</Top><Width>30</Width><Height>70,0</Height></Block>"
            + "<Line><IdFlow>3</IdFlow><SourceAnchorIndex>Top</SourceAnchorIndex><TargetAnchorIndex>x</TargetAnchorIndex></Line></Diagram>");
        Assert.Equal(new StepPosition(7, 2, 2, 1, 1), d.Steps.Single());
        Assert.Equal(new FlowDirection(3, 4, 1), d.Flows.Single());
        // Malformed XML yields an empty step list instead of throwing.
        Assert.Empty(new DiagramXmlMigrator().Parse("<not xml").Steps);
    }

    [Fact]
    public void A_diagram_with_blocks_lacking_an_id_still_migrates()
    {
        // The five results answer five commands in order. The fourth logged command carries x and
        // y for the one block with an IdStep, and the last clears the stored diagram XML.
        var db = new Support.FakeDb { Transactions = true }.Then(
            "<Diagram><Block><Left>75</Left></Block><Block><Left>150</Left></Block>"
            + "<Block><IdStep>4</IdStep><Left>150</Left><Top>70</Top></Block></Diagram>",
            Support.FakeDb.Rows("ID_STEP", [4]), null, 1, 1);
        new DiagramUpgradeRepository(db, new DiagramXmlMigrator()).Migrate(8);
        Assert.Equal((2d, 1d), ((double)db.Log[3].Args["x"]!, (double)db.Log[3].Args["y"]!));
        Assert.Contains("CUSTOM_EXPORTED_DIAGRAM_XML=NULL", db.Log[^1].Sql);
    }

    [Fact]
    public void Batches_skip_failing_rows_and_stop_when_empty()
    {
        var rows = new[] { (1, "a"), (2, "boom"), (3, "c") };
        // The converter throws only for the source "boom", so of the three rows two count as
        // converted and one as failed.
        var (done, failed) = UpgradeRunner.ConvertInBatches(2,
            (after, size) => rows.Where(r => r.Item1 > after).Take(size).ToList(),
            (pk, src) => src == "boom" ? throw new InvalidOperationException() : true);
        Assert.Equal((2, 1), (done, failed));
    }
}
