/*
 * Builds a PDF of one record with SkiaSharp and returns it as a byte array. Render normalises the
 * options, picks a colour palette and fonts, and lays out the header once. It then opens the first
 * page and writes each selected section in a fixed order. Its local functions share the canvas, a
 * vertical cursor y, a page counter and the current section and subsection titles. Every drawing
 * helper calls Need first, and Need starts a new page through Begin, which redraws the header, the
 * footer and both titles. The static helpers at the end wrap, join, format and ellipsize text.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Syrilio.Cdata;
using Syrilio.Printing;
using SkiaSharp;

namespace Syrilio.Clifor;

/// <summary>SkiaSharp renderer of a Soggetto form/list printable document.</summary>
public static class CliforPdfRenderer
{
    /// <summary>
    /// Page size in PDF points for portrait. Render swaps width and height for landscape. Margin is
    /// the side margin for content, and LineHeight is the default space Need asks for.
    /// </summary>
    const float PageWidth = 595, PageHeight = 842, Margin = 36, LineHeight = 14;

    /// <summary>
    /// Returns the finished PDF. All layout state lives in locals that the nested functions close
    /// over, so each call renders its own document.
    /// </summary>
    public static byte[] Render(RecordPrintOptions options, CliforPrintData data)
    {
        // Everything below reads the normalised options, never the values the caller passed in.
        options = options.Normalize();
        // Section keys are matched case-insensitively, so "Anagrafica" selects the same block as
        // "anagrafica".
        var sections = options.Sections.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the exact string "landscape" swaps the dimensions; any other orientation value
        // renders portrait.
        float pageWidth = options.Orientation is "landscape" ? PageHeight : PageWidth;
        float pageHeight = options.Orientation is "landscape" ? PageWidth : PageHeight;
        using var stream = new MemoryStream();
        using var document = SKDocument.CreatePdf(stream);
        var white = SKColors.White;
        // Tuple order: header background, accent, body text, muted text, heading band, panel fill,
        // alternate row fill, then border, header band and header text colour (Item8 to Item10).
        var palette = options.Style switch
        {
            "midnight" => (new SKColor(7, 22, 44), new SKColor(39, 196, 232), new SKColor(23, 37, 56),
            new SKColor(83, 105, 128), new SKColor(225, 247, 251), new SKColor(244, 249, 251), new SKColor(235, 244, 248),
            new SKColor(190, 216, 225), new SKColor(7, 22, 44), white),
            "aurora" => (new SKColor(85, 35, 94), new SKColor(240, 90, 103), new SKColor(52, 38, 56),
            new SKColor(124, 96, 118), new SKColor(250, 233, 240), new SKColor(252, 247, 250), new SKColor(247, 237, 244),
            new SKColor(226, 204, 218), new SKColor(85, 35, 94), white),
            "candido" => (new SKColor(24, 49, 83), new SKColor(31, 111, 214), new SKColor(33, 41, 54),
            new SKColor(91, 103, 119), new SKColor(234, 243, 255), new SKColor(247, 249, 252), new SKColor(241, 246, 252),
            new SKColor(211, 220, 232), white, new SKColor(24, 49, 83)),
            _ => (new SKColor(24, 49, 83), new SKColor(31, 111, 214), new SKColor(33, 41, 54),
            new SKColor(91, 103, 119), new SKColor(234, 243, 255), new SKColor(247, 249, 252), new SKColor(241, 246, 252),
            new SKColor(211, 220, 232), new SKColor(24, 49, 83), white)
        };
        // Only the "candido" palette has a white header band. In that case Begin also strokes a
        // thin accent rule under the band so it stands apart from the white page.
        bool lightHeader = palette.Item9 == white;
        var headerBackground = palette.Item1;
        var accent = palette.Item2;
        using var body = new SKPaint { Color = palette.Item3, IsAntialias = true };
        using var muted = new SKPaint { Color = palette.Item4, IsAntialias = true };
        using var headerPaint = new SKPaint { Color = headerBackground, IsAntialias = true };
        // Section titles, subsection titles and field labels use the header background colour
        // rather than the body text colour.
        using var heading = new SKPaint { Color = headerBackground, IsAntialias = true };
        using var accentPaint = new SKPaint { Color = accent, IsAntialias = true };
        using var headingBackground = new SKPaint { Color = palette.Item5, IsAntialias = true };
        using var panelBackground = new SKPaint { Color = palette.Item6, IsAntialias = true };
        using var alternateBackground = new SKPaint { Color = palette.Item7, IsAntialias = true };
        // Passed to header.Draw together with the header text paint.
        using var white_fill = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var headerBand = new SKPaint { Color = palette.Item9, IsAntialias = true };
        using var headerText = new SKPaint { Color = palette.Item10, IsAntialias = true };
        using var headerRule = new SKPaint { Color = accent, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .8f };
        // Stroke paint without antialiasing, used for the rule under section titles and the lines
        // between table rows.
        using var border = new SKPaint { Color = palette.Item8, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
        var regularTypeface = PrintFonts.Regular;
        var boldTypeface = PrintFonts.Bold;
        using var titleFont = new SKFont(boldTypeface, 19);
        using var bodyFont = new SKFont(regularTypeface, 8);
        using var mutedFont = new SKFont(regularTypeface, 7);
        using var headingFont = new SKFont(boldTypeface, 9);
        using var labelFont = new SKFont(boldTypeface, 7);
        using var tableFont = new SKFont(regularTypeface, 6.5f);
        using var tableBoldFont = new SKFont(boldTypeface, 6.5f);
        // Decoding is attempted only for non-empty logo bytes. SKBitmap.Decode returns null for
        // unreadable data, and the header is then laid out with no logo width.
        using var logo = data.PrintLogo is { Length: > 0 } ? SKBitmap.Decode(data.PrintLogo) : null;
        // The header band is wider than the content area by 18 points. In portrait that is 595 -
        // 72 + 18 = 541.
        float headerWidth = pageWidth - 2 * Margin + 18;
        // The logo width keeps its aspect ratio inside an 84 by 27 box. For a 200×50 logo the
        // scale is min(84/200, 27/50) = 0.42, which gives a width of 84.
        var header = PrintHeader.Layout(data.Detail.RagioneSociale ?? "Senza denominazione",
            options.IncludeCompany ? data.CompanyName : null,
            headerWidth,
            logo is null ? 0 : logo.Width * MathF.Min(84f / logo.Width, 27f / logo.Height));
        // The first y below the header on every page: the band starts at 8, and an 11-point gap
        // follows it.
        float contentTop = 8 + header.Height + 11;

        // Shared cursor state. canvas stays null until the first Begin, y is the next free
        // vertical position, and the two titles are redrawn after every page break while they are
        // set.
        SKCanvas? canvas = null;
        float y = 0;
        int page = 0;
        string? sectionTitle = null;
        string? subsectionTitle = null;
        // Closes the current page if there is one and opens a new one. It draws the header band,
        // the header content and the footer, then moves y to contentTop and redraws the current
        // titles. A page break therefore leaves y below any repeated titles.
        void Begin()
        {
            if (canvas != null) document.EndPage();
            canvas = document.BeginPage(pageWidth, pageHeight);
            page++;
            y = 0;
            canvas.DrawRoundRect(new SKRect(10, 8, pageWidth - 10, 8 + header.Height), 2, 2, headerBand);
            if (lightHeader) canvas.DrawLine(10, 8 + header.Height, pageWidth - 10, 8 + header.Height, headerRule);
            header.Draw(canvas, 27, 8, headerWidth, logo, headerText, white_fill);
            y = contentTop;
            // The footer baseline sits 23 points above the page bottom, with an accent rule 8
            // points higher. This stays below the 42-point limit that Need keeps free.
            float footerY = pageHeight - 23;
            canvas.DrawLine(Margin, footerY - 8, pageWidth - Margin, footerY - 8, accentPaint);
            // The company name replaces the default footer only when company output is on and the
            // name is not blank. The timestamp uses the local clock at render time.
            var footer = options.IncludeCompany && !string.IsNullOrWhiteSpace(data.CompanyName) ? data.CompanyName : "Syrilio";
            if (options.IncludeDateTime) footer += "  ·  " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            canvas.DrawText(footer, Margin, footerY, SKTextAlign.Left, mutedFont, muted);
            if (options.IncludePageNumbers) canvas.DrawText($"Pagina {page}", pageWidth - Margin, footerY, SKTextAlign.Right, mutedFont, muted);
            RepeatSection();
            RepeatSubsection();
        }
        // Starts a page when none exists yet or when the requested height would pass pageHeight -
        // 42. In portrait that limit is 800, so y = 790 with the default 14 forces a new page.
        void Need(float needed = LineHeight) { if (canvas == null || y + needed > pageHeight - 42) Begin(); }
        // The height left on a fresh page, below the header and the repeated titles.
        float Room() => pageHeight - 42 - contentTop - (sectionTitle == null ? 0 : 31) - (subsectionTitle == null ? 0 : 23);
        // The titles are cleared before Need, so a break triggered here does not repeat the
        // previous section's titles on the new page. The new title then needs at least 120 points
        // of space below it.
        void Section(string text)
        {
            sectionTitle = null;
            subsectionTitle = null;
            Need(120);
            sectionTitle = text;
            RepeatSection();
        }
        // Uses 7 + 24 = 31 points, the amount Room subtracts when a section title is set.
        void RepeatSection()
        {
            if (sectionTitle == null) return;
            y += 7;
            canvas!.DrawText(sectionTitle.ToUpperInvariant(), Margin, y + 12, SKTextAlign.Left, headingFont, heading);
            canvas.DrawLine(Margin, y + 17, pageWidth - Margin, y + 17, border);
            y += 24;
        }
        // Uses 3 + 20 = 23 points, the amount Room subtracts when a subsection title is set.
        void RepeatSubsection()
        {
            if (subsectionTitle == null) return;
            y += 3;
            canvas!.DrawText(subsectionTitle, Margin + 4, y + 12, SKTextAlign.Left, headingFont, heading);
            y += 20;
        }
        // Lays out styled text word by word in the value column, which starts 105 points right of
        // the margin. Each line asks Need for its own space, so long content flows across pages.
        // Images found in the HTML are drawn after the text.
        void RichField(string label, string html)
        {
            // Despite its name, this is the width of the value column: pageWidth - 2 × Margin -
            // 105, which is 418 in portrait.
            float labelWidth = pageWidth - Margin - (Margin + 105);
            var lines = new List<List<(string Text, PrintText.Span Span, float Width)>> { new() };
            foreach (var span in PrintText.Rich(html, 8f))
            {
                // Splits each span into newlines, runs of whitespace and runs of other characters,
                // so breaks only happen between tokens and the spaces themselves are measured.
                foreach (Match match in Regex.Matches(span.Text, @"\n|[^\S\n]+|[^\s\n]+"))
                {
                    if (match.Value == "\n") { lines.Add(new()); continue; }
                    var word = match.Value;
                    // Whitespace at the start of a line is dropped.
                    if (lines[^1].Count == 0 && string.IsNullOrWhiteSpace(word)) continue;
                    var typeface = RichTypeface(span);
                    using var font = new SKFont(typeface, span.FontSize);
                    float width = font.MeasureText(word);
                    // A token that would overflow starts a new line, and whitespace that causes
                    // the overflow is discarded. A single word wider than the column still goes on
                    // an empty line unbroken, because the check needs a non-empty line.
                    if (lines[^1].Count > 0 && lines[^1].Sum(part => part.Width) + width > labelWidth)
                    {
                        lines.Add(new());
                        if (string.IsNullOrWhiteSpace(word)) continue;
                    }
                    lines[^1].Add((word, span, width));
                }
            }
            // A trailing newline would otherwise leave an empty last line.
            if (lines.Count > 1 && lines[^1].Count == 0) lines.RemoveAt(lines.Count - 1);
            // Each line is 1.3 × its largest font size, but never less than 10. An 8-point line
            // gets 10.4.
            var lineHeights = lines.Select(line => Math.Max(10, line.Count == 0 ? 10 : line.Max(part => part.Span.FontSize * 1.3f))).ToArray();
            bool first = true;
            foreach (var (line, lineHeight) in lines.Zip(lineHeights))
            {
                Need(lineHeight + 2);
                float top = y + lineHeight;
                // The label is drawn only beside the first line, even when later lines fall on
                // another page.
                if (first) canvas!.DrawText(label + ":", Margin + 4, top, SKTextAlign.Left, labelFont, heading);
                float x = Margin + 105;
                foreach (var (word, span, width) in line)
                {
                    var typeface = RichTypeface(span);
                    using var font = new SKFont(typeface, span.FontSize);
                    // The highlight box runs from one font size above the baseline to 2 points
                    // below it, across the measured word width.
                    if (!string.IsNullOrWhiteSpace(span.Background))
                        using (var backgroundPaint = new SKPaint { Color = ParseColor(span.Background, SKColors.Transparent), IsAntialias = true })
                            canvas!.DrawRect(new SKRect(x, top - span.FontSize, x + width, top + 2), backgroundPaint);
                    using var paint = new SKPaint { Color = ParseColor(span.Color, palette.Item3), IsAntialias = true };
                    canvas!.DrawText(word, x, top, SKTextAlign.Left, font, paint);
                    if (span.Underline) canvas.DrawLine(x, top + 1, x + width, top + 1, paint);
                    x += width;
                }
                y += lineHeight;
                first = false;
            }
            y += 4;
            // Each decodable image is scaled to the column width, and undecodable ones are
            // skipped. A 400×300 image in portrait becomes 418 × 313.5.
            foreach (var image in PrintText.Images(html))
            {
                using var decoded = SKBitmap.Decode(image.Bytes);
                if (decoded is null) continue;
                float width = labelWidth, height = decoded.Height * width / decoded.Width;
                // Shrinking the image to fit what a fresh page can hold means Need never has to
                // place an image taller than the page.
                float maximum = Room() - 8;
                if (height > maximum) { float scale = maximum / height; height *= scale; width *= scale; }
                Need(height + 8);
                canvas!.DrawBitmap(decoded, new SKRect(Margin + 105, y + 3, Margin + 105 + width, y + 3 + height), null);
                y += height + 8;
            }
        }
        // Draws a label and a plain value, and does nothing when the value is blank. Text
        // containing both '<' and '>' is treated as HTML and handed to RichField.
        void Field(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (value.Contains('<') && value.Contains('>')) { RichField(label, value); return; }
            var clean = Plain(value);
            // Wrapping is by character count: 82 characters per line in portrait, 130 in
            // landscape.
            var wrapped = Wrap(clean, options.Orientation is "landscape" ? 130 : 82).ToArray();
            int height = 16 + Math.Max(0, wrapped.Length - 1) * 10;
            // A value taller than a page flows line by line.
            if (height + 2 > Room()) { RichField(label, WebUtility.HtmlEncode(clean)); return; }
            // Short values are kept on one page as a block.
            Need(height + 2);
            canvas!.DrawText(label + ":", Margin + 4, y + 10, SKTextAlign.Left, labelFont, heading);
            float textY = y + 10;
            foreach (var line in wrapped) { canvas.DrawText(line, Margin + 105, textY, SKTextAlign.Left, bodyFont, body); textY += 10; }
            y += height;
        }
        // Draws two label/value pairs side by side. Nothing is drawn when both values are blank,
        // and a blank side leaves its half empty. The row height follows the side with more lines.
        void PairedFields(string leftLabel, string leftValue, string rightLabel, string rightValue)
        {
            if (string.IsNullOrWhiteSpace(leftValue) && string.IsNullOrWhiteSpace(rightValue)) return;
            // Half of the content width less an 8-point gutter: 257.5 in portrait, which allows 49
            // characters per line at about 5.2 points each.
            float width = (pageWidth - 2 * Margin - 8) / 2;
            int maxChars = Math.Max(12, (int)(width / 5.2f));
            var left = Wrap(Plain(leftValue ?? ""), maxChars).ToArray();
            var right = Wrap(Plain(rightValue ?? ""), maxChars).ToArray();
            int height = 16 + Math.Max(0, Math.Max(left.Length, right.Length) - 1) * 10;
            Need(height + 2);
            void draw(float x, string label, string value, IReadOnlyList<string> lines)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                canvas!.DrawText(label + ":", x + 4, y + 10, SKTextAlign.Left, labelFont, heading);
                float textY = y + 10;
                // Values start at 43% of the half width, to the right of the label.
                foreach (var line in lines) { canvas.DrawText(line, x + width * .43f, textY, SKTextAlign.Left, bodyFont, body); textY += 10; }
            }
            draw(Margin, leftLabel, leftValue, left);
            draw(Margin + width + 8, rightLabel, rightValue, right);
            y += height;
        }
        // Draws one or two custom-data fields as filled panels with the name above the value. One
        // field spans the full width, two share it. Missing names fall back to "Campo" and missing
        // values to "—".
        void CdataPair(CdataField left, CdataField? right = null)
        {
            float width = right is null ? pageWidth - 2 * Margin : (pageWidth - 2 * Margin - 8) / 2;
            // Character budget at about 4.6 points per character, with a minimum of 16. A full
            // portrait row allows 113 characters.
            int maxChars = Math.Max(16, (int)(width / 4.6f));
            var leftName = Wrap(Plain(left.Name ?? "Campo"), maxChars).ToArray();
            var leftValue = Wrap(Plain(DisplayValue(left) ?? "—"), maxChars).ToArray();
            var rightName = right is null ? Array.Empty<string>() : Wrap(Plain(right.Name ?? "Campo"), maxChars).ToArray();
            var rightValue = right is null ? Array.Empty<string>() : Wrap(Plain(DisplayValue(right) ?? "—"), maxChars).ToArray();
            // Height for the taller side: 10 plus 10 per name line plus 10 per value line,
            // counting at least one value line. A one-line name with two value lines gives 40.
            int cellHeight = 10 + Math.Max(leftName.Length + Math.Max(1, leftValue.Length),
                right is null ? 0 : rightName.Length + Math.Max(1, rightValue.Length)) * 10;
            // A full-width value taller than a page flows line by line under its name, without a panel.
            if (right is null && cellHeight + 3 > Room()) { RichField(left.Name ?? "Campo", "\n" + WebUtility.HtmlEncode(Plain(DisplayValue(left) ?? "—"))); return; }
            // The 3 extra points are the gap below the panels, added to y after drawing.
            Need(cellHeight + 3);
            void Field(float x, CdataField field, IReadOnlyList<string> names, IReadOnlyList<string> values)
            {
                canvas!.DrawRoundRect(new SKRect(x, y, x + width, y + cellHeight), 3, 3, panelBackground);
                float textY = y + 11;
                foreach (var name in names) { canvas.DrawText(name, x + 7, textY, SKTextAlign.Left, labelFont, heading); textY += 9; }
                textY += 2;
                foreach (var value in values.DefaultIfEmpty("—")) { canvas.DrawText(value, x + 7, textY, SKTextAlign.Left, bodyFont, body); textY += 10; }
            }
            Field(Margin, left, leftName, leftValue);
            if (right is not null) Field(Margin + width + 8, right, rightName, rightValue);
            y += cellHeight + 3;
        }
        // Panel layout for link values: an upper-case label cut to one line, then the wrapped
        // value. A single pair spans the full width; two pairs share it.
        void MergedPair((string Label, string Value) left, (string Label, string Value)? right = null)
        {
            float width = right is null ? pageWidth - 2 * Margin : (pageWidth - 2 * Margin - 8) / 2;
            int maxChars = Math.Max(16, (int)(width / 4.6f));
            var leftLines = Wrap(Plain(left.Value), maxChars).ToArray();
            var rightLines = right is null ? Array.Empty<string>() : Wrap(Plain(right.Value.Value), maxChars).ToArray();
            // 25 points for the label area plus 10 per value line of the taller side.
            int cellHeight = 25 + Math.Max(leftLines.Length, rightLines.Length) * 10;
            // Only a full-width panel that cannot fit on a fresh page turns into flowing text.
            if (right is null && cellHeight + 3 > Room()) { RichField(left.Label, "\n" + WebUtility.HtmlEncode(Plain(left.Value))); return; }
            Need(cellHeight + 3);
            void Field(float x, (string Label, string Value) field, IReadOnlyList<string> values)
            {
                canvas!.DrawRoundRect(new SKRect(x, y, x + width, y + cellHeight), 3, 3, panelBackground);
                canvas.DrawText(Ellipsize(field.Label.ToUpperInvariant(), width - 14, labelFont), x + 7, y + 11, SKTextAlign.Left, labelFont, muted);
                float textY = y + 24;
                foreach (var value in values.DefaultIfEmpty("—")) { canvas.DrawText(value, x + 7, textY, SKTextAlign.Left, bodyFont, body); textY += 10; }
            }
            Field(Margin, left, leftLines);
            if (right is not null) Field(Margin + width + 8, right.Value, rightLines);
            y += cellHeight + 3;
        }
        // Same pattern as Section. Clearing the title first keeps a break from repeating the old
        // subsection, and 58 points must be free below the new title.
        void Subsection(string text)
        {
            subsectionTitle = null;
            Need(58);
            subsectionTitle = text;
            RepeatSubsection();
        }
        // Draws a table with fixed 19-point rows and no wrapping, so every cell is cut to one
        // line. Column widths are proportional to the weights, which default to equal. An empty
        // row list draws nothing, not even the header.
        void Table(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<float>? weights = null)
        {
            if (rows.Count == 0) return;
            float available = pageWidth - 2 * Margin;
            var weighted = weights ?? Enumerable.Repeat(1f, headers.Count).ToArray();
            var total = weighted.Sum();
            // For the reminder table the weights sum to 8.5, so in portrait the description column
            // gets 523 × 2.5 / 8.5 ≈ 153.8 points.
            var widths = weighted.Select(weight => available * weight / total).ToArray();
            void DrawHeader()
            {
                // Asks for 36 points: room for the 17-point header plus one 19-point row.
                Need(Margin);
                canvas!.DrawRect(new SKRect(Margin, y, pageWidth - Margin, y + 17), headingBackground);
                float x = Margin;
                for (int i = 0; i < headers.Count; i++)
                {
                    canvas.DrawText(Ellipsize(headers[i].ToUpperInvariant(), widths[i] - 8, tableBoldFont), x + 4, y + 11, SKTextAlign.Left, tableBoldFont, heading);
                    x += widths[i];
                }
                y += 17;
            }
            DrawHeader();
            for (int r = 0; r < rows.Count; r++)
            {
                // A page break redraws the section titles through Begin and then the column
                // header, so every page of a table starts with its headings.
                if (y + 19 > pageHeight - 42) { Begin(); DrawHeader(); }
                // Every odd-indexed row gets the alternate fill.
                if (r % 2 == 1) canvas!.DrawRect(new SKRect(Margin, y, pageWidth - Margin, y + 19), alternateBackground);
                float x = Margin;
                for (int c = 0; c < headers.Count; c++)
                {
                    // Rows shorter than the header list leave their last cells blank.
                    string? value = c < rows[r].Count ? rows[r][c] : null;
                    canvas!.DrawText(Ellipsize(value, widths[c] - 8, tableFont), x + 4, y + 12, SKTextAlign.Left, tableFont, body);
                    x += widths[c];
                }
                canvas!.DrawLine(Margin, y + 19, pageWidth - Margin, y + 19, border);
                y += 19;
            }
            y += 3;
        }
        // Prints link groups as nested subsections. Nothing is printed when the view or its group
        // list is missing or empty. A group with no columns only gets its title.
        void LinkBlock(string caption, Syrilio.Collegamenti.CollegamentiView? view)
        {
            if (view?.Gruppi is null or { Count: 0 }) return;
            Subsection(caption);
            foreach (var group in view.Gruppi)
            {
                Subsection(group.RefTypeName);
                var columns = group.Columns.ToArray();
                if (columns.Length == 0) continue;
                foreach (var linkRow in group.Rows)
                {
                    var fields = columns.Select(column =>
                    {
                        linkRow.Values.TryGetValue(column.Field, out var value);
                        return (column.Caption, Value: RegistryPrintService.LinkValue(value, column.DataType));
                    }).Where(field => !string.IsNullOrWhiteSpace(field.Value)).Select(field => (field.Caption, field.Value)).ToList();
                    if (fields.Count == 0) continue;
                    int inlineCount = Math.Min(2, fields.Count);
                    // The first one or two values become the row's subsection title, joined with "
                    // · ".
                    Subsection(string.Join("  ·  ", fields.Take(inlineCount).Select(field => field.Caption + ": " + field.Value)));
                    var remaining = fields.Skip(inlineCount).ToList();
                    for (var fieldIndex = 0; fieldIndex < remaining.Count; fieldIndex++)
                    {
                        var field = remaining[fieldIndex];
                        bool longValue = field.Value.Length > 70;
                        // A value pairs with the next one only when both are at most 70
                        // characters; otherwise it takes a full row. With remaining lengths 20,
                        // 90, 30 and 40, the rows are 20 alone, 90 alone, then 30 and 40 together.
                        if (!longValue && fieldIndex + 1 < remaining.Count && remaining[fieldIndex + 1].Value.Length <= 70)
                        {
                            MergedPair(field, remaining[fieldIndex + 1]);
                            fieldIndex++;
                        }
                        else MergedPair(field);
                    }
                }
            }
        }

        // Opens the first page before any section, so canvas is never null when drawing starts,
        // even if no section is selected.
        Begin();
        if (sections.Contains("anagrafica"))
        {
            Section("Anagrafica");
            PairedFields("Tipo", data.Detail.Tipo, "Codice", data.Detail.Codice);
            PairedFields("Stato", data.Detail.Stato, "Contatto principale", data.Detail.Contatto);
            PairedFields("Partita IVA", data.Detail.PartitaIva, "Codice fiscale", data.Detail.CodiceFiscale);
            Field("Indirizzo", Join(data.Detail.Indirizzo, data.Detail.Cap, data.Detail.Comune, data.Detail.Provincia, data.Detail.CodStato));
            PairedFields("Telefono", data.Detail.Telefono, "Cellulare", data.Detail.Cellulare);
            PairedFields("Fax", data.Detail.Fax, "Nazione", data.Detail.CodStato);
            PairedFields("Email", data.Detail.Email, "Sito web", data.Detail.Internet);
            Field("Note", data.Detail.NoteBodyHtml);
        }
        if (sections.Contains("dati-personalizzati") && data.CustomData is { Count: > 0 })
        {
            Section("Dati personalizzati");
            foreach (var dataSection in data.CustomData)
            {
                Subsection(dataSection.Name ?? "Dati personalizzati");
                for (int index = 0; index < dataSection.Fields.Count; index++)
                {
                    var field = dataSection.Fields[index];
                    // Memo fields, and combo fields whose control is set to something other than
                    // "select", take a full-width panel. Any other field is paired with the next
                    // field when that one is not wide, and otherwise printed alone.
                    bool wide = field.Type == "memo" || (field.Type == "combo" && field.Control is not null and not "select");
                    if (wide) { CdataPair(field); continue; }
                    if (index + 1 < dataSection.Fields.Count)
                    {
                        var next = dataSection.Fields[index + 1];
                        bool nextWide = next.Type == "memo" || (next.Type == "combo" && next.Control is not null and not "select");
                        if (!nextWide) { CdataPair(field, next); index++; continue; }
                    }
                    CdataPair(field);
                }
            }
        }
        if (sections.Contains("riferimenti") && data.References is { } referenceView &&
            referenceView.Categories is { Count: > 0 })
        {
            Section("Riferimenti");
            int referenceIndex = 0;
            foreach (var category in data.References.Categories.Where(c => c.Rows.Count > 0).OrderBy(c => c.Sequenza))
            {
                // ReferencePrint receives the current canvas through a getter, Begin for page
                // breaks, and the page limits, and returns the new y. contentTop + 31 is where
                // content starts on a new page once Begin redraws the section title. Categories
                // without rows are skipped and the rest are taken in Sequenza order.
                y = ReferencePrint.Pdf(ReferencePrint.Build(category, options), () => canvas!, Begin, contentTop + 31,
                    y, Margin, pageWidth - 2 * Margin, pageHeight - 42, palette.Item1, palette.Item6, palette.Item5, palette.Item7, referenceIndex++);
            }
        }
        if (sections.Contains("promemoria") && data.Reminders.Count > 0)
        {
            Section("Lista promemoria");
            Table(new[] { "Numero", "Tipo", "Data", "Ora", "Descrizione", "Stato", "Esecutore" },
                data.Reminders.Select(p => new[] { $"#{p.Numero}", p.Tipo, FormatDate(p.Data), p.OrarioInizio, p.Descrizione, p.Stato, p.Esecutore })
                    .ToList(),
                new[] { 1f, 1, 1, .8f, 2.5f, 1, 1.2f });
        }
        if (sections.Contains("contatti") && data.Contacts.Count > 0)
        {
            Section("Contatti");
            Table(new[] { "Nome", "Titolo", "Ruolo", "Tel. ufficio", "Tel. abitazione", "Cellulare", "Fax", "Email", "Stato", "Assistente", "Note" },
                data.Contacts.Select(c => new[] { Join(c.Cognome, c.Nome), c.Titolo, c.Ruolo, c.Telefono, c.TelAbitazione, c.Cellulare, c.Fax, c.Email, c.Attivo ? "Attivo" : "Non attivo", c.Assistente ? "Sì" : "No", c.Note })
                    .ToList(),
                new[] { 1.5f, .8f, 1.1f, 1f, 1f, 1f, .8f, 1.5f, .8f, .7f, 1.3f });
        }
        if (sections.Contains("indirizzi") && data.Addresses.Count > 0)
        {
            Section("Indirizzi aggiuntivi");
            Table(new[] { "Tipo / descrizione", "Indirizzo", "Località", "Telefono", "Email" },
                data.Addresses.Select(a => new[] { Join(a.DescrTipoIndirizzo, a.DescrIndirizzo), a.Indirizzo, Join(a.Cap, a.Comune, a.CodProvincia, a.CodStato), a.Telefono, a.EMail })
                    .ToList(),
                new[] { 1.4f, 2.2f, 1.5f, 1.2f, 1.7f });
        }
        // Both document tables fall under the "documenti" section key, each with its own option
        // flag, so either one can appear without the other.
        if (sections.Contains("documenti") && options.IncludeLinkedDocuments && data.LinkedDocuments?.Count > 0)
        {
            Section("Documenti collegati");
            Table(new[] { "Codice", "Descrizione", "Tipo documento", "Revisione", "Data approvazione" },
                data.LinkedDocuments.Select(d => new[] { d.Cod, d.Descr, d.TipoDocumento, d.NroRevisione.ToString(CultureInfo.InvariantCulture), FormatDate(d.DataApprovazione) }).ToList(),
                new[] { 1f, 2.5f, 1.4f, .8f, 1.2f });
        }
        if (sections.Contains("documenti") && options.IncludeCommunicationDocuments && data.Documents.Count > 0)
        {
            Section("Documenti comunicazione");
            Table(new[] { "Descrizione", "Estensione", "Gruppo", "Data creazione" },
                data.Documents.Select(d => new[] { d.Descrizione ?? $"Documento #{d.Id}", d.Ext?.ToUpperInvariant(), d.Gruppo, FormatDate(d.DataCreazione) }).ToList(),
                new[] { 2.5f, .8f, 1.5f, 1.2f });
        }
        // The section title appears when either link view has groups. LinkBlock then prints each
        // view that has content.
        if (sections.Contains("collegamenti") && ((data.Links?.Gruppi.Count ?? 0) > 0 || (data.CustomDataLinks?.Gruppi.Count ?? 0) > 0))
        {
            Section("Collegamenti");
            LinkBlock("Riferimenti", data.Links);
            LinkBlock("Dati personalizzati", data.CustomDataLinks);
        }

        if (sections.Contains("progetti-collegati") && data.Projects is { Count: > 0 })
        {
            Section("Progetti collegati");
            Table(new[] { "Codice", "Descrizione", "Tipo", "Priorità", "Responsabile", "Articolo", "Data inizio", "Fine prevista", "Data fine" },
                data.Projects.Select(p => new[] { p.CodProgetto, p.DescrProgetto, p.DescrTipoProgetto, p.DescrPriorita, p.Responsabile, p.DescrArticolo, FormatDate(p.DataInizio), FormatDate(p.DataFinePrev), FormatDate(p.DataFine) })
                    .ToList(),
                new[] { 1f, 1.8f, 1.2f, .8f, 1.2f, 1.1f, 1, 1, 1 });
        }
        // The last page must be ended and the document closed before the stream is read, or the
        // PDF bytes would be incomplete.
        if (canvas != null) document.EndPage();
        document.Close();
        return stream.ToArray();
    }
    static string Plain(string value) => PrintText.Plain(value);
    static SKTypeface RichTypeface(PrintText.Span span) => PrintFonts.For(span.Bold);
    /// <summary>
    /// Splits on newlines and keeps empty lines as "". Each piece is cut at the last space at or
    /// before index max, or hard-cut at max when there is no such space. For "alpha beta gamma"
    /// with max 10, the space at index 10 gives "alpha beta", then "gamma".
    /// </summary>
    static IEnumerable<string> Wrap(string value, int max)
    {
        foreach (var source in value.Split('\n'))
        {
            if (source.Length == 0) { yield return ""; continue; }
            var remaining = source;
            while (remaining.Length > max)
            {
                var cut = remaining.LastIndexOf(' ', max);
                if (cut < 1) cut = max;
                yield return remaining[..cut].Trim();
                remaining = remaining[cut..].TrimStart();
            }
            if (remaining.Length > 0) yield return remaining;
        }
    }
    /// <summary>
    /// Trims the values, drops blank ones and joins the rest with " - ". It returns null when
    /// nothing is left. Join(" Via Roma ", "", "10100") gives "Via Roma - 10100".
    /// </summary>
    static string? Join(params string?[] values) => values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToArray() is { Length: > 0 } v ? string.Join(" - ", v) : null;
    /// <summary>
    /// Parses with the invariant culture and prints day/month/year. Unparsable text comes back
    /// unchanged, and null stays null.
    /// </summary>
    static string? FormatDate(string? iso) => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : iso;
    /// <summary>
    /// For rgb() and rgba(), an alpha of 0 gives the fallback and any other is ignored. Other text
    /// goes to SKColor.TryParse, and anything unreadable gives the fallback colour.
    /// </summary>
    static SKColor ParseColor(string? value, SKColor fallback) => string.IsNullOrWhiteSpace(value) ? fallback : Regex.Match(value, @"rgba?\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.IgnoreCase) is { Success: true } ? PrintText.Color(value) ?? fallback : SKColor.TryParse(value, out var color) ? color : fallback;
    /// <summary>
    /// Prefers the field's Label over its Value and returns null when both are blank. Boolean
    /// fields print "Sì" only for a case-insensitive "true", otherwise "No". Date fields are
    /// reformatted when they parse.
    /// </summary>
    static string? DisplayValue(CdataField field)
    {
        var value = field.Label ?? field.Value;
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (string.Equals(field.Type, "boolean", StringComparison.OrdinalIgnoreCase)) return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ? "Sì" : "No";
        if (string.Equals(field.Type, "date", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        return value;
    }

    /// <summary>
    /// Returns the plain text when it fits. Otherwise it drops one trailing character at a time
    /// until the text plus "…" fits, or until one character is left, and then adds the ellipsis.
    /// </summary>
    static string Ellipsize(string? value, float width, SKFont font)
    {
        var text = Plain(value ?? "");
        if (font.MeasureText(text) <= width) return text;
        while (text.Length > 1 && font.MeasureText(text + "…") > width) text = text[..^1];
        return text + "…";
    }
}
