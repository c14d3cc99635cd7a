/*
 * Reads and rewrites the chart kind in a saved grid state by decoding its bytes as Latin1 text, so
 * string offsets equal byte offsets. Find scans that text once and returns the value spans of the
 * diagram and caption-position lines in the chart-view section. Read maps the diagram span to a
 * kind. Plan checks the stored kind against the one the caller expected, returning Conflict if
 * they differ. Otherwise it splices the new values into those spans and re-encodes, leaving every
 * other byte as it was.
 */
using System.Text;

namespace Syrilio.Cruscotti;

/// <summary>
/// Reads and rewrites the diagram kind of the chart view inside a saved DevExpress state: the
/// <c>ActiveDiagram</c> property of the <c>TcxGridChartView</c> section
/// (<c>ActiveDiagram="&lt;Kind&gt; Diagram"</c>), plus the caption position that is tied to the
/// kind's family (<c>ValueCaptionPosition = Left | Right</c> for Pie, <c>Top | Bottom</c> for
/// bar/column/stacked).
/// </summary>
public static class CruscottoChartDiagram
{
    /// <summary>
    /// Only these names pass IsKind, so KindOf turns any other diagram name into null, which Read
    /// and Plan treat as having no chart.
    /// </summary>
    public static readonly string[] Kinds = ["Column", "Bar", "StackedColumn", "StackedBar", "Line", "Pie"];

    public static bool IsKind(string kind) => kind != null && Kinds.Contains(kind);

    /// <summary>
    /// The key includes the opening quote, so the value span starts right after it.
    /// </summary>
    private const string DiagramKey = "ActiveDiagram=\"";
    private const string CaptionPositionKey = "ValueCaptionPosition=";
    private const string Suffix = " Diagram";

    /// <summary>The kind from an <c>ActiveDiagram</c> value (<c>"Line Diagram"</c>), or null if unknown.</summary>
    public static string KindOf(string activeDiagram)
    {
        // Example: "Line Diagram" minus the eight-character suffix gives "Line". A bare "Diagram"
        // lacks the leading space, so it returns null.
        if (activeDiagram == null || !activeDiagram.EndsWith(Suffix, StringComparison.Ordinal))
            return null;
        var kind = activeDiagram[..^Suffix.Length];
        return IsKind(kind) ? kind : null;
    }

    /// <summary>The persisted kind, or null if the state has no chart view or an unknown kind.</summary>
    public static string Read(byte[] chartView)
    {
        if (chartView == null)
            return null;
        // Latin1 maps each byte to one char and back, so bytes outside the edited spans survive
        // the round trip unchanged.
        var text = Encoding.Latin1.GetString(chartView);
        var (diagram, _) = Find(text);
        return diagram.Start >= 0 ? KindOf(text[diagram.Start..diagram.End]) : null;
    }

    /// <summary>
    /// Returns the <c>GridViewState</c> with the chart view switched to <paramref name="kind"/>,
    /// or the outcome explaining why it was not done. Only the diagram and caption-position
    /// values differ in the result.
    /// </summary>
    /// <param name="expected">The kind the client saw before choosing the new one; the switch
    /// only happens while that is still what the state holds.</param>
    public static (ChartDiagramOutcome Outcome, byte[] Chart) Plan(byte[] stored, string expected, string kind)
    {
        if (stored == null)
            return (ChartDiagramOutcome.NoChart, null);
        var text = Encoding.Latin1.GetString(stored);
        var (diagram, captionPosition) = Find(text);
        var current = diagram.Start >= 0 ? KindOf(text[diagram.Start..diagram.End]) : null;
        if (current == null)
            return (ChartDiagramOutcome.NoChart, null);
        // An expected kind that differs only in case, or is null, also counts as a conflict.
        if (!string.Equals(current, expected, StringComparison.Ordinal))
            return (ChartDiagramOutcome.Conflict, null);

        var edits = new List<(int s, int e, string value)> { (diagram.Start, diagram.End, kind + Suffix) };
        // The caption position is reset only when the family changes. Column to StackedBar keeps
        // it, while Column to Pie writes "0". If the state has no caption line, only the diagram
        // is edited.
        if (captionPosition.Start >= 0 && Family(current) != Family(kind))
            edits.Add((captionPosition.Start, captionPosition.End, "0")); // Top/Left by diagram family
        var sb = new StringBuilder(text);
        // Edits are applied from the highest offset down, so replacing a later span cannot shift
        // an earlier one. Growing "Pie" to "StackedColumn" first would move the caption span by
        // ten.
        foreach (var (s, e, value) in edits.OrderByDescending(x => x.s))
            sb.Remove(s, e - s).Insert(s, value);
        return (ChartDiagramOutcome.Ok, Encoding.Latin1.GetBytes(sb.ToString()));
    }

    // The caption family: Line and Pie each on their own, every bar/column kind together.
    private static string Family(string kind) => kind is "Line" or "Pie" ? kind : "Bar";

    /// <summary>
    /// Walks the INI text by lines and tracks the current section, so the lookup is a real
    /// section-bounded search (no offsets baked in): the position range of the value on the
    /// <c>ActiveDiagram</c> line and of the one on the <c>ValueCaptionPosition</c> line, both
    /// inside the <c>TcxGridChartView</c> section. Each range is the byte span excluding the
    /// line's trailing <c>\r</c> (the text is Latin1, one char per byte).
    /// </summary>
    private static ((int Start, int End) Diagram, (int Start, int End) CaptionPosition) Find(string text)
    {
        (int s, int e) diagram = (-1, -1);
        (int s, int e) captionPosition = (-1, -1);
        // This is true only between a header ending in ": TcxGridChartView]" and the next header.
        var inChart = false;
        for (var i = 0; i < text.Length;)
        {
            var eol = text.IndexOf('\n', i);
            var end = eol < 0 ? text.Length : eol;
            // The \r is trimmed so that neither span covers it.
            var line = text.AsSpan(i, end - i).TrimEnd('\r');
            // The trimmed form is used only to spot headers. Keys must start at column zero,
            // because the untrimmed line is what gets matched.
            var value = line.Trim();
            if (value.StartsWith("[") && value.EndsWith("]"))
            {
                // The search stops at the header after the first chart-view section, so later
                // chart sections are never read.
                if (inChart)
                    break;
                inChart = value.EndsWith(": TcxGridChartView]", StringComparison.Ordinal);
            }
            else if (inChart && line.StartsWith(DiagramKey, StringComparison.Ordinal))
            {
                // Example: for ActiveDiagram="Line Diagram" the value starts at i+15 and the
                // closing quote is at i+27.
                var valueStart = i + DiagramKey.Length;
                var quote = text.IndexOf('"', valueStart);
                // An empty value, or a quote beyond this line, leaves the span unset. A later
                // matching line overwrites an earlier one.
                if (quote > valueStart && quote <= i + line.Length)
                    diagram = (valueStart, quote);
            }
            else if (inChart && line.StartsWith(CaptionPositionKey, StringComparison.Ordinal))
            {
                // The span runs from just after '=' to the end of the line, so any spaces there
                // are replaced too.
                captionPosition = (i + CaptionPositionKey.Length, i + line.Length);
            }

            // The last line may have no newline.
            if (eol < 0)
                break;
            i = eol + 1;
        }

        return (diagram, captionPosition);
    }
}
