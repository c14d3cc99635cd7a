/*
 * Turns exported diagram XML into grid positions. The Diagram element is either the root or the
 * first descendant with that name. Each direct Block child becomes a StepPosition scaled from
 * pixels and rounded to two decimals. Each Line child becomes a FlowDirection, with its anchor
 * names mapped to indexes. Malformed XML or a missing Diagram element gives empty lists, and
 * missing or unparsable values read as 0.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Syrilio.Upgrade;

public sealed class DiagramXmlMigrator : IDiagramXmlMigrator
{
    /// <summary>
    /// Left is divided by 75, while Top, Width and Height are divided by 70. For example, Left 150
    /// gives X 2, and Width 50 gives 0.714…, which rounds to 0.71.
    /// </summary>
    private const double UnitX = 75d;
    private const double UnitYWH = 70d;
    /// <summary>
    /// Width and height are clamped after rounding, so Height 20 (0.29) becomes 1.
    /// </summary>
    private const double MinSize = 1d;

    public DiagramPositions Parse(string xml)
    {
        XElement? root;
        try
        {
            XDocument doc = XDocument.Parse(xml);
            root = doc.Root?.Name.LocalName == "Diagram" ? doc.Root : doc.Descendants("Diagram").FirstOrDefault();
        }
        catch (XmlException)
        {
            return new DiagramPositions(Array.Empty<StepPosition>(), Array.Empty<FlowDirection>());
        }
        if (root == null) return new DiagramPositions(Array.Empty<StepPosition>(), Array.Empty<FlowDirection>());

        List<StepPosition> steps = root.Elements("Block").Select(b => new StepPosition(
            IdStep: Int(b, "IdStep"),
            X: Round(Num(b, "Left") / UnitX),
            Y: Round(Num(b, "Top") / UnitYWH),
            Width: Math.Max(Round(Num(b, "Width") / UnitYWH), MinSize),
            Height: Math.Max(Round(Num(b, "Height") / UnitYWH), MinSize)
        )).ToList();

        List<FlowDirection> flows = root.Elements("Line").Select(l => new FlowDirection(
            IdFlow: Int(l, "IdFlow"),
            FromPointIndex: DirectionToIndex(Str(l, "SourceAnchorIndex")),
            ToPointIndex: DirectionToIndex(Str(l, "TargetAnchorIndex"))
        )).ToList();

        return new DiagramPositions(steps, flows);
    }

    /// <summary>
    /// A missing or unknown anchor name maps to 1, the same index as "Right".
    /// </summary>
    public static int DirectionToIndex(string? dir) => dir switch
    {
        "Top" => 4,
        "Right" => 1,
        "Bottom" => 2,
        "Left" => 3,
        _ => 1
    };

    /// <summary>
    /// Midpoints round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static string? Str(XElement e, string name) => e.Element(name)?.Value;
    private static int Int(XElement e, string name) =>
        int.TryParse(Str(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int val) ? val : 0;
    private static double Num(XElement e, string name)
    {
        // A comma decimal separator is accepted, so "12,5" parses as 12.5.
        string? s = (Str(e, name) ?? "0").Replace(",", ".");
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 0;
    }
}
