namespace Syrilio.Cruscotti;

using System.Text;

/// <summary>
/// Legge e sostituisce <c>ActiveDiagram</c> nel blocco <c>TcxGridChartView</c> di una vista chart salvata.
/// </summary>
public static class CruscottoChartDiagram
{
    /// <summary>Tipi grafici ammessi.</summary>
    public static readonly string[] Kinds = ["Column", "Bar", "StackedColumn", "StackedBar", "Line", "Pie"];

    const string DiagramKey = "ActiveDiagram=\"";
    const string CaptionPositionKey = "ValueCaptionPosition=";
    const string Suffix = " Diagram";

    public static bool IsKind(string kind) => kind != null && ((ReadOnlySpan<string>) Kinds).Contains(kind);

    public static string? KindOf(string activeDiagram)
    {
        if (activeDiagram == null || !activeDiagram.EndsWith(Suffix, StringComparison.Ordinal))
            return null;
        // For example, "StackedBar Diagram" gives "StackedBar"; a name that ends in the suffix but
        // is not in Kinds gives null.
        var kind = activeDiagram[..^Suffix.Length];
        return IsKind(kind) ? kind : null;
    }

    public static string? Read(byte[]? chartView)
    {
        if (chartView == null)
            return null;
        // Latin1 maps every byte to one char and back, so bytes outside the edited spans come out
        // unchanged and char indices equal byte offsets.
        var text = Encoding.Latin1.GetString(chartView);
        var (diagram, _) = Find(text);
        return diagram.Start < 0 ? null : KindOf(text[diagram.Start..diagram.End]);
    }

    /// <summary>
    /// Decide la conversione: nessun blocco chart (o tipo non riconosciuto) → <c>NoChart</c>; tipo attuale diverso da <paramref name="expected"/> →
    /// <c>Conflict</c>; altrimenti <c>Ok</c> con il tipo sostituito da <paramref name="kind"/>. Se cambia la famiglia (barre, linee, torta)
    /// <c>ValueCaptionPosition</c> torna a <c>0</c>.
    /// </summary>
    public static (ChartDiagramOutcome Outcome, byte[]? Converted) Plan(byte[]? stored, string expected, string kind)
    {
        if (stored == null)
            return (ChartDiagramOutcome.NoChart, null);
        var text = Encoding.Latin1.GetString(stored);
        var (diagram, caption) = Find(text);
        var current = diagram.Start >= 0 ? KindOf(text[diagram.Start..diagram.End]) : null;
        if (current == null)
            return (ChartDiagramOutcome.NoChart, null);
        // The expected kind guards against overwriting a layout that changed since the caller read
        // it.
        if (!string.Equals(current, expected, StringComparison.Ordinal))
            return (ChartDiagramOutcome.Conflict, null);
        // Both edits are applied to the original text, so they are spliced from the highest start
        // down; otherwise replacing the diagram value with one of a different length would shift
        // the caption indices.
        var edits = new List<(int Start, int End, string Text)> { (diagram.Start, diagram.End, kind + Suffix) };
        if (caption.Start >= 0 && Family(current) != Family(kind))
            edits.Add((caption.Start, caption.End, "0"));
        var sb = new StringBuilder(text);
        foreach (var edit in edits.OrderByDescending(e => e.Start))
            sb.Remove(edit.Start, edit.End - edit.Start).Insert(edit.Start, edit.Text);
        return (ChartDiagramOutcome.Ok, Encoding.Latin1.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Column, Bar and their stacked variants share one family, so switching among them keeps
    /// ValueCaptionPosition; Line and Pie are each their own family.
    /// </summary>
    static string Family(string kind) => kind is "Line" or "Pie" ? kind : "Bar";

    /// <summary>
    /// Posizioni dei valori di <c>ActiveDiagram</c> e <c>ValueCaptionPosition</c> nel primo blocco con intestazione che termina con
    /// <c>: TcxGridChartView]</c>, o <c>(-1, -1)</c> se assenti. Gli indici sono in caratteri sulla conversione <c>Encoding.Latin1</c> del contenuto.
    /// </summary>
    static ((int Start, int End) Diagram, (int Start, int End) Caption) Find(string text)
    {
        var none = (-1, -1);
        (int Start, int End) diagram = none;
        (int Start, int End) caption = none;
        var inBlock = false;
        for (var pos = 0; pos < text.Length;)
        {
            var end = text.IndexOf('\n', pos);
            var lineEnd = end < 0 ? text.Length : end;
            var line = text.AsSpan(pos, lineEnd - pos).TrimEnd('\r');
            var trimmed = line.Trim();
            // Any bracketed header line ends the chart block once it is open, so only keys of the
            // first chart block are read.
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                if (inBlock)
                    break;
                inBlock = trimmed.EndsWith(": TcxGridChartView]", StringComparison.Ordinal);
            }
            else if (inBlock && line.StartsWith(DiagramKey, StringComparison.Ordinal))
            {
                var value = pos + DiagramKey.Length;
                var quote = text.IndexOf('"', value);
                // The closing quote must fall on the same line, after at least one character;
                // otherwise the diagram value is left unset.
                if (quote > value && quote <= pos + line.Length)
                    diagram = (value, quote);
            }
            else if (inBlock && line.StartsWith(CaptionPositionKey, StringComparison.Ordinal))
            {
                // The value runs to the end of the line with any trailing '\r' excluded, so the
                // replacement leaves the line ending intact.
                caption = (pos + CaptionPositionKey.Length, pos + line.Length);
            }
            if (end < 0)
                break;
            pos = end + 1;
        }
        return (diagram, caption);
    }
}
