/*
 * Turns an HTML string into printable lines drawn with SkiaSharp, in two stages. Parse tokenizes
 * the markup with regexes into comments, tags and text. It keeps a style stack, a list stack,
 * table state and per-block "written" flags, and emits Para and outermost Table blocks. Layout
 * wraps each block into PrintLine entries whose height is known at once and whose drawing is
 * deferred to a callback taking canvas, x and top, so a caller can place lines page by page.
 * Paragraphs wrap by words against fonts from RichFonts, and tables size columns from one template
 * row. All parsing and layout state is local to each call.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Syrilio.Printing;

/// <summary>
/// Word-wrapped rich-text printing: parses HTML into paragraph and table blocks and lays those
/// out as lines, so text flows over pages instead of being cut at a line.
/// Inline styles, alignment and lists are taken from the HTML.
/// </summary>
internal static class RichPrint
{
    // Font sizes are scaled by this factor when drawn.
    internal const float Scale = 0.8f;
    /// <summary>
    /// Text color used whenever a run's own color does not parse.
    /// </summary>
    private static readonly SKColor Ink = new(33, 41, 54);
    /// <summary>
    /// Removes whole script, style and head elements with their content; the backreference makes
    /// the closing tag match the opened name, and the lazy body stops at the first such close.
    /// </summary>
    private static readonly Regex Hidden = new(@"<(script|style|head)\b[^>]*>[\s\S]*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Comments are tried first so a comment containing '&gt;' stays one token; a '&lt;' that
    /// begins no complete tag or comment matches no alternative and is dropped.
    /// </summary>
    private static readonly Regex Tokens = new(@"<!--[\s\S]*?-->|<[^>]+>|[^<]+", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the slash of a closing tag, group 2 the name; tokens such as doctype declarations
    /// fail this match and are skipped.
    /// </summary>
    private static readonly Regex TagName = new(@"^<\s*(/?)\s*([a-z0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches exactly the ordered-list marker text that Parse generates, for example "3. ".
    /// </summary>
    private static readonly Regex NumberMarker = new(@"^\d+\. $", RegexOptions.Compiled);
    /// <summary>
    /// Splits text into alternating whitespace and non-whitespace chunks, so wrapping happens only
    /// between words.
    /// </summary>
    private static readonly Regex Words = new(@"\s+|\S+", RegexOptions.Compiled);
    /// <summary>
    /// Takes the first run of digits and dots, so units are ignored: "120px" gives 120 and "40%"
    /// gives 40.
    /// </summary>
    private static readonly Regex Number = new(@"[\d.]+", RegexOptions.Compiled);

    /// <summary>
    /// Base font size, also used as the indent step per open list level.
    /// </summary>
    private const float DefaultSize = 10f;
    private const float CellPadding = 3f;
    private const int MaxColspan = 50;

    // ============================================================ HTML to blocks

    internal interface IBlock;

    /// <summary>
    /// Align is "left", "center" or "right"; Indent uses the same units as the layout width.
    /// </summary>
    internal sealed record Para(IReadOnlyList<PrintText.Span> Spans, string Align, float Indent) : IBlock;

    /// <summary>
    /// Width is the raw number from CSS or the width attribute, 0 when absent; Span is the colspan,
    /// kept between 1 and MaxColspan.
    /// </summary>
    internal sealed record Cell(List<Para> Paras, SKColor? Background, float Width, int Span);

    internal sealed record Table(List<List<Cell>> Rows) : IBlock;

    /// <summary>
    /// One measured piece of a wrapped line: its text, the style it is drawn in, and its width in
    /// that style's font.
    /// </summary>
    private sealed record Run(string Text, PrintText.Span Style, float Width);


    /// <summary>HTML to blocks. The paragraph part of the print pipeline.</summary>
    internal static IReadOnlyList<IBlock> Parse(string html)
    {
        var blocks = new List<IBlock>();
        if (string.IsNullOrWhiteSpace(html)) return blocks;

        // Each entry holds the style and alignment in force before a styled or block tag opened,
        // so its closing tag can restore them.
        var stack = new Stack<(string Tag, PrintText.Span Style, string Align)>();
        var current = new PrintText.Span("", false, false, false, DefaultSize);
        var align = "left";
        var spans = new List<PrintText.Span>();
        // One entry per open ul/ol with the number of items so far; indent is depth times
        // DefaultSize, so two nested lists indent by 20.
        var lists = new Stack<(bool Ordered, int Count)>();
        // Counts open table tags; only depth 1 creates rows and cells, so content of nested tables
        // flows into the enclosing cell as paragraphs.
        var tableDepth = 0;
        List<Cell>? row = null;
        Cell? cell = null;
        Table? table = null;
        var indent = 0f;
        // Per open block element, whether anything was written into it or inside it - to decide
        // what closing it is.
        var openBlocks = new List<bool>();
        // Turns the pending spans into a Para and routes it into the open cell, else into the
        // top-level blocks; inside a table but outside any cell the paragraph is discarded.
        // closesBlock is true when the block being closed received no content.
        void FlushPara(bool closesBlock = false)
        {
            // A paragraph of blank text is stored without spans.
            bool blank = spans.All(s => string.IsNullOrWhiteSpace(s.Text));
            // The spans are copied because the shared list is cleared right after.
            var para = new Para(blank ? [] : [.. spans], align, indent);
            // Every open block now holds content.
            if (!blank) for (int i = 0; i < openBlocks.Count; i++) openBlocks[i] = true;
            spans.Clear();
            if (cell is not null)
            {
                // An empty block closed right after content adds no blank line.
                if (blank && closesBlock && cell.Paras.Count > 0 && cell.Paras[^1].Spans.Count > 0) return;
                cell.Paras.Add(para);
            }
            else if (table is null)
            {
                // Same rule at top level: "Hi<div></div>" yields only the "Hi" paragraph, without
                // a blank one after it.
                if (blank && closesBlock && blocks.Count > 0 && blocks[^1] is Para { Spans.Count: > 0 }) return;
                blocks.Add(para);
            }
        }

        // Script, style and head elements are removed before tokenizing; HTML comments are skipped.
        foreach (var match in Tokens.Matches(Hidden.Replace(html, "")).Cast<Match>())
        {
            var token = match.Value;
            if (token.StartsWith("<!--", StringComparison.Ordinal)) continue;
            else if (!token.StartsWith('<'))
            {
                // Runs of source whitespace collapse to a single space, as in the browser.
                var decoded = Spaces.Replace(WebUtility.HtmlDecode(token), " ");
                // Whitespace-only text becomes a single space span, which keeps the gap between
                // adjacent inline elements.
                if (decoded.Length > 0) spans.Add(current with { Text = decoded });
            }
            else
            {
                var name = TagName.Match(token);
                if (!name.Success) continue;
                var closing = name.Groups[1].Length > 0;
                var tag = name.Groups[2].Value.ToLowerInvariant();
                // Source newlines were collapsed to spaces, so only br produces a "\n" span, which
                // ParaLines treats as a forced line break.
                if (tag == "br") { spans.Add(current with { Text = "\n" }); continue; }
                var block = PrintText.IsBlockTag(tag);

                if (closing)
                {
                    // Closing a tracked block passes true only if nothing was written inside it,
                    // then drops its flag; a stray closing block tag still flushes.
                    if (block && openBlocks.Count > 0) { FlushPara(!openBlocks[^1]); openBlocks.RemoveAt(openBlocks.Count - 1); }
                    else if (block) FlushPara();
                    // Closing a list flushes its last item and recomputes the indent from the
                    // remaining list depth.
                    if ((tag is "ul" or "ol") && lists.Count > 0) { FlushPara(); lists.Pop(); indent = lists.Count * DefaultSize; }
                    if ((tag is "td" or "th") && tableDepth == 1 && cell is not null)
                    {
                        // End of cell: last paragraph, drop trailing blank lines, close the cell.
                        FlushPara();
                        while (cell.Paras.Count > 0 && cell.Paras[^1].Spans.Count == 0) cell.Paras.RemoveAt(cell.Paras.Count - 1);
                        cell = null;
                    }
                    // After the row closes, cells opened before the next tr have no row and are
                    // not added to the table.
                    if (tag == "tr" && tableDepth == 1) row = null;
                    // Pending text goes into the current cell first; only closing the outermost
                    // table resets the table state.
                    if (tag == "table") { FlushPara(); if (--tableDepth == 0) { table = null; row = null; cell = null; } }
                    // Return to the state of the open element - across all inline tags opened
                    // in between.
                    if (stack.Any(s => s.Tag == tag))
                        while (stack.Count > 0)
                        {
                            // Pops until the matching tag, restoring each saved state: in
                            // "<b><i>x</b>" closing b also undoes i. A closing tag with no stack
                            // entry changes nothing.
                            var (t, style, writtenAlign) = stack.Pop();
                            current = style; align = writtenAlign;
                            if (t == tag) break;
                        }
                }
                else
                {
                    // Opening a list ends the preceding text and starts an item counter at 0.
                    if (tag is "ul" or "ol") { FlushPara(); lists.Push((tag == "ol", 0)); indent = lists.Count * DefaultSize; }
                    else if (tag == "table") { FlushPara(); if (++tableDepth == 1) { table = new Table([]); blocks.Add(table); } }
                    else if (tag == "tr" && tableDepth == 1 && table is not null) { row = []; table.Rows.Add(row); }
                    else if ((tag is "td" or "th") && tableDepth > 1) FlushPara();
                    else
                    {
                        // A cell is created only when a row is open, so a td outside a tr acts as
                        // a styled tag only.
                        if ((tag is "td" or "th") && row is not null)
                        {
                            FlushPara();
                            var style = PrintText.Attribute(token, "style");
                            // Colspan 0 becomes 1, 999 becomes 50, and a missing or unparsable
                            // value gives 1.
                            cell = new Cell(
                                [],
                                PrintText.Color(PrintText.Css(style, "background-color") ?? PrintText.Css(style, "background")
                                    ?? PrintText.Attribute(token, "bgcolor")),
                                Length(PrintText.Css(style, "width") ?? PrintText.Attribute(token, "width")),
                                int.TryParse(PrintText.Attribute(token, "colspan"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var span) ? Math.Clamp(span, 1, MaxColspan) : 1);
                            row.Add(cell);
                        }
                        // Tags that are neither block tags nor listed here leave style, alignment
                        // and the stack untouched.
                        if (block || tag is "td" or "th" or "em" or "span" or "font" or "mark" or "strong" or "b" or "i" or "u")
                        {
                            // A list marker with nothing after it yet stays with the block that follows it.
                            var mixedCellStyle = spans.Any(s => IsPlainMarker(s.Text)) && spans.All(s => IsPlainMarker(s.Text) || string.IsNullOrWhiteSpace(s.Text));
                            if (block)
                            {
                                if (!mixedCellStyle || tag == "li") FlushPara();
                                openBlocks.Add(false);
                            }
                            // Pushed before current changes, so the matching close restores the
                            // outer style.
                            stack.Push((tag, current, align));
                            current = StyleOf(token, tag, current);
                            var textAlign = PrintText.Css(PrintText.Attribute(token, "style"), "text-align") ?? PrintText.Attribute(token, "align");
                            if (textAlign is "center" or "right" or "left") align = textAlign;
                            // The counter is incremented first, so the third item gets "3. "; the
                            // marker takes the li's own style.
                            if (tag == "li" && lists.Count > 0)
                            {
                                var (ordered, count) = lists.Pop();
                                lists.Push((ordered, count + 1));
                                // The list marker goes on as text, not drawn separately in its own indentation.
                                spans.Add(current with { Text = ordered ? $"{count + 1}. " : "• " });
                            }
                        }
                    }
                }
            }
        }
        // Collects trailing text that no closing block tag flushed.
        FlushPara();
        return blocks;
    }

    internal static bool IsPlainMarker(string text) => text == "• " || NumberMarker.IsMatch(text);

    /// <summary>
    /// Builds on PrintText.StyleOf: th becomes bold, h1 to h3 get 16, 14 or 12 only when the tag's
    /// own styling left the size unchanged, and cells reset the run background because TableLines
    /// paints the cell's background itself.
    /// </summary>
    private static PrintText.Span StyleOf(string token, string tag, PrintText.Span outer)
    {
        var style = PrintText.StyleOf(token, tag, outer);
        if (tag == "th") style = style with { Bold = true };
        if (style.FontSize == outer.FontSize && tag is "h1" or "h2" or "h3")
            style = style with { FontSize = tag == "h1" ? 16 : tag == "h2" ? 14 : 12 };
        // <mark> defaults to yellow like the browser stylesheet.
        if (tag == "mark" && style.Background == outer.Background) style = style with { Background = "#ffff00" };
        if (tag is "td" or "th") style = style with { Background = outer.Background };
        return style;
    }
    // ============================================================ Layout: measure blocks, wrap them into lines

    internal static List<PrintLine> Layout(string html, float width, RichFonts fonts)
    {
        // Blocks are laid out in document order and their lines concatenated; the trim then drops
        // trailing spacers of height 4 or less, such as blank paragraphs and the table's closing
        // padding line.
        var lines = new List<PrintLine>();
        foreach (var block in Parse(html))
            lines.AddRange(block switch
            {
                Para para => ParaLines(para, width, fonts),
                Table table => TableLines(table, width, fonts),
                _ => [],
            });
        while (lines.Count > 0 && lines[^1].Height <= 4) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static IEnumerable<PrintLine> ParaLines(Para para, float width, RichFonts fonts)
    {
        // A paragraph without spans becomes a single 4-unit spacer that draws nothing.
        if (para.Spans.Count == 0)
        {
            yield return new PrintLine(4f, static (_, _, _) => { });
            yield break;
        }

        // Break at explicit line breaks first, then between words - that way explicit
        // breaks stay and regular words are not cut in the middle.
        var lines = new List<List<Run>>();
        var line = new List<Run>();
        var lineWidth = 0f;
        // For example, width 8 inside a list indented by 20 still wraps at 10.
        var available = Math.Max(DefaultSize, width - para.Indent); // never narrower than the base size
        void Flush()
        {
            // Trailing whitespace is dropped from the end of the line.
            while (line.Count > 0 && string.IsNullOrWhiteSpace(line[^1].Text))
            {
                lineWidth -= line[^1].Width;
                line.RemoveAt(line.Count - 1);
            }
            lines.Add(line);
            line = [];
            lineWidth = 0;
        }

        foreach (var span in para.Spans)
        {
            // Consecutive br tags produce empty lines, each drawn at the height of the base font.
            if (span.Text == "\n") { Flush(); continue; }
            var spanFont = fonts.For(span);
            foreach (var match in Words.Matches(span.Text).Cast<Match>())
            {
                var chunk = match.Value;
                if (char.IsWhiteSpace(chunk[0]))
                {
                    // Whitespace at the start of a line is skipped, and any other whitespace run
                    // is measured as one space.
                    if (line.Count == 0) continue;
                    chunk = " ";
                }
                var w = spanFont.MeasureText(chunk);
                // Whitespace is always accepted even past the edge, because Flush trims trailing
                // whitespace from the line.
                if (w <= available - lineWidth || char.IsWhiteSpace(chunk[0])) { line.Add(new Run(chunk, span, w)); lineWidth += w; continue; }
                // One word that doesn't fit a line by itself gets broken along the characters - URLs
                // otherwise stick out of the page.
                if (line.Count > 0) Flush();
                // Each pass takes the longest prefix that fits, but at least one character, so the
                // loop always advances; a word 2.5 lines wide yields two full pieces, and the
                // remainder starts the next line with its width counted.
                while (spanFont.MeasureText(chunk) > available)
                {
                    var n = 1;
                    while (n < chunk.Length && spanFont.MeasureText(chunk[..(n + 1)]) <= available) n++;
                    var piece = chunk[..n];
                    line.Add(new Run(piece, span, spanFont.MeasureText(piece)));
                    Flush();
                    chunk = chunk[n..];
                }
                if (chunk.Length > 0) { w = spanFont.MeasureText(chunk); line.Add(new Run(chunk, span, w)); lineWidth += w; }
            }
        }
        // A trailing br leaves no extra empty line, yet a paragraph of only whitespace still
        // yields one line.
        if (line.Count > 0 || lines.Count == 0) Flush();

        foreach (var captured in lines)
        {
            // Line height follows the tallest run on it, not the base size.
            var bodySize = captured.Count == 0 ? DefaultSize * Scale : captured.Max(r => r.Style.FontSize * Scale);
            var h = bodySize * 1.25f;
            var baseline = bodySize * 0.95f + 1;
            var totalWidth = captured.Sum(r => r.Width);
            // Centering and right alignment use the space left in the indented width, and the
            // indent is then added on top.
            var offset = para.Indent + (para.Align switch { "center" => (available - totalWidth) / 2, "right" => available - totalWidth, _ => 0f });
            yield return new PrintLine(h, (canvas, x, top) =>
            {
                var cx = x + offset;
                foreach (var run in captured)
                {
                    // The run background fills the full line height, so adjacent highlighted runs
                    // join without gaps.
                    if (PrintText.Color(run.Style.Background) is { } bg)
                        using (var fill = new SKPaint { Color = bg }) canvas.DrawRect(cx, top, run.Width, h, fill);
                    using var paint = new SKPaint { Color = PrintText.Color(run.Style.Color) ?? Ink, IsAntialias = true };
                    canvas.DrawText(run.Text, cx, top + baseline, fonts.For(run.Style), paint);
                    // The underline is drawn 1.2 below the baseline in the run's text color.
                    if (run.Style.Underline) canvas.DrawLine(cx, top + baseline + 1.2f, cx + run.Width, top + baseline + 1.2f, paint);
                    cx += run.Width;
                }
            });
        }
    }

    // ============================================================ Tables

    private static IEnumerable<PrintLine> TableLines(Table table, float width, RichFonts fonts)
    {
        // Rows with no cells are skipped; if none remain the table produces no lines.
        var rows = table.Rows.Where(r => r.Count > 0).ToList();
        if (rows.Count == 0) yield break;
        var columns = rows.Max(r => r.Sum(c => c.Span));
        var template = rows.First(r => r.Sum(c => c.Span) == columns);
        // A cell's width is split evenly over its columns, and columns without a width take the
        // average of the given weights, or 1 if none. Template cells of width 60 spanning 2 plus
        // one without width give weights 30, 30, 30 and three equal columns.
        var weights = template.SelectMany(c => Enumerable.Repeat(c.Width > 0 ? c.Width / c.Span : 0f, c.Span)).ToArray();
        var average = weights.Where(w => w > 0).DefaultIfEmpty(1).Average();
        for (int i = 0; i < weights.Length; i++) if (weights[i] <= 0) weights[i] = average;
        // Weights are scaled so the columns fill the whole width; only their ratios matter,
        // whatever units they came from.
        var widths = weights.Select(w => width * w / weights.Sum()).ToArray();

        foreach (var current in rows)
        {
            var placed = new List<(float X, float Width, Cell Cell, List<PrintLine> Lines)>();
            var col = 0;
            float x = 0;
            foreach (var c in current)
            {
                // Cells past the column count are dropped and the last span is clipped to fit.
                if (col >= columns) break;
                var span = Math.Min(c.Span, columns - col);
                var cellWidth = widths.Skip(col).Take(span).Sum();
                col += span;
                // Cell paragraphs wrap inside the padding on both sides and are materialized so
                // the row height is known before drawing.
                placed.Add((x, cellWidth, c, c.Paras.SelectMany(p => ParaLines(p, cellWidth - 2 * CellPadding, fonts)).ToList()));
                x += cellWidth;
            }
            // The row is as tall as its tallest cell's content plus padding; a row with fewer
            // columns leaves its right part undrawn.
            var height = placed.Max(c => c.Lines.Sum(l => l.Height)) + 2 * CellPadding;
            var captured = placed;
            yield return new PrintLine(height, (canvas, left, top) =>
            {
                // Thin grey border around every cell.
                using var border = new SKPaint { Color = new SKColor(120, 128, 140), Style = SKPaintStyle.Stroke, StrokeWidth = 0.4f };
                foreach (var (cx, cellWidth, c, cellLines) in captured)
                {
                    // Every cell box takes the full row height, so borders of neighbouring cells
                    // line up.
                    var box = new SKRect(left + cx, top, left + cx + cellWidth, top + height);
                    if (c.Background is { } bg) using (var fill = new SKPaint { Color = bg }) canvas.DrawRect(box, fill);
                    canvas.DrawRect(box, border);
                    var y = top + CellPadding;
                    foreach (var l in cellLines)
                    {
                        l.Draw(canvas, left + cx + CellPadding, y);
                        y += l.Height;
                    }
                }
            });
        }
        // Leaves a padding gap after the table, which Layout trims when the table ends the
        // document.
        yield return new PrintLine(CellPadding, static (_, _, _) => { });
    }

    /// <summary>
    /// A null value or one without digits gives 0, which TableLines treats as no width.
    /// </summary>
    private static float Length(string? value) =>
        float.TryParse(Number.Match(value ?? "").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var length) ? length : 0f;
}
