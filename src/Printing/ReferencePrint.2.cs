/*
 * Turns reference categories into print tables and lays them out as PDF pages through SkiaSharp
 * and as Word table XML. Build flattens one category into weighted columns and rows. ColumnWidths
 * turns the weights into points and widens columns whose header words would not fit. Wrap,
 * RowHeight and GroupNeed measure text in 10-point lines so Pdf can keep linked rows together,
 * repeat the active header after a page break and split rows taller than a page. Docx writes the
 * same rows as a fixed-layout table sized in twips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Syrilio.Riferimenti;
using SkiaSharp;

namespace Syrilio.Printing;

public static class ReferencePrint
{
    /// <summary>
    /// BandPadding is the space above and below the title text inside the tinted band; BandGap is
    /// extra space left under the band.
    /// </summary>
    private const float BandPadding = 3f, BandGap = 4f;

    /// <summary>
    /// Only categories that have rows are printed, ordered by Sequenza, and the section carries no
    /// free blocks.
    /// </summary>
    public static RegistryPrintSection Section(RiferimentiView source) => new(
        "riferimenti", "Riferimenti",
        Array.Empty<RegistryPrintBlock>(),
        source.Categories.Where(c => c.Rows.Count > 0).OrderBy(c => c.Sequenza).ToArray());

    /// <summary>
    /// Compact layout, or a category without printable fields, gives one grid with a single header
    /// on top. Otherwise each reference gets a title row spanning all columns, a copy of the header
    /// row and a data row holding only the field values.
    /// </summary>
    public static ReferencePrintTable Build(RefCategory category, RecordPrintOptions options)
    {
        var fields = options.IncludeReferenceCustomData ? category.Fields.OrderBy(f => f.Sequenza).ToArray() : [];
        // DestKord 5 always shows the contact column, and 22 shows it only when ShowIntervento is
        // set; the header label depends on which case applies.
        bool intervention = category.DestKord == 5 || (category.DestKord == 22 && category.ShowIntervento);
        bool compact = options.ReferenceLayout == "compact";
        var headers = new List<string>();
        var weights = new List<float>();
        if (compact || fields.Length == 0)
        {
            headers.Add("Riferimento"); weights.Add(category.DescrWidth);
        }
        if (intervention && (compact || fields.Length == 0))
        {
            headers.Add(category.DestKord == 5 ? "Contatto" : "Intervento");
            weights.Add(category.DetailWidth);
        }
        headers.AddRange(fields.Select(f => f.Name));
        weights.AddRange(fields.Select(f => f.Width));
        // Columns without a positive width borrow the smallest positive width, or 1 if there is
        // none. Field columns are then scaled by CdataZoom as a percentage, with 100 when it is
        // unset. Example: weights 30, 0, 20 with two fields and zoom 150 give 30, 30, 30.
        float fieldWeight = weights.Where(w => w > 0).DefaultIfEmpty(1).Min(), zoom = category.CdataZoom > 0 ? category.CdataZoom : 100f;
        // Field columns are always the last ones, so this is the index of the first field column.
        int fieldStart = weights.Count - fields.Length;
        for (int i = 0; i < weights.Count; i++) weights[i] = (weights[i] > 0 ? weights[i] : fieldWeight) * (i >= fieldStart ? zoom / 100f : 1);
        var rows = new List<ReferencePrintRow>();
        var header = new ReferencePrintRow(headers.Select(h => new ReferencePrintCell(h)).ToArray(), true, true);
        // The same header instance is reused for every reference in the expanded layout, so the
        // header and the header search in EnforceHeaderMinWidths see identical cells.
        if (compact || fields.Length == 0) rows.Add(header);
        foreach (var reference in category.Rows)
        {
            List<ReferencePrintCell> cells = [];
            if (compact || fields.Length == 0)
            {
                cells.Add(new(Text(reference.DestinationDescr)));
                if (intervention) cells.Add(new(Text(reference.ContactDescr)));
            }
            else
            {
                // Description and contact are joined with " - ", and empty parts are dropped so no
                // stray separator appears.
                rows.Add(new([new(string.Join(" - ", new[] { Text(reference.DestinationDescr), intervention ? Text(reference.ContactDescr) : "" }.Where(v => v.Length > 0)), headers.Count)], false, true, true));
                rows.Add(header);
            }
            // A missing value yields null, which prints as empty text. The raw value is kept
            // alongside the plain text only when it looks like HTML, so Docx can render it as rich
            // text.
            cells.AddRange(fields.Select(f => { string raw = reference.Values.GetValueOrDefault(f.FieldId); return new ReferencePrintCell(FieldText(f, raw), 1, PrintText.IsHtml(raw) ? raw : null); }));
            rows.Add(new(cells, false, false, false));
        }
        return new(category.Name, weights, rows);
    }

    /// <summary>
    /// Date fields are parsed with the invariant culture and printed as day/month/year; values that
    /// fail to parse fall through to plain text.
    /// </summary>
    private static string FieldText(RefField field, string? value) =>
        field.Editor == "date" && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : Text(value);

    /// <summary>
    /// A literal "NULL" stored in the data, in any case and with surrounding spaces, prints as
    /// empty.
    /// </summary>
    private static string Text(string? value) => value?.Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase) == true ? "" : PrintText.Plain(value);

    /// <summary>
    /// Each newline starts a new paragraph, and an empty paragraph still yields one empty line, so
    /// the result always has at least one entry.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string value, float width, SKFont font)
    {
        var result = new List<string>();
        foreach (var paragraph in value.Replace("\r", "").Split('\n'))
        {
            var rest = paragraph;
            while (rest.Length > 0 && font.MeasureText(rest) > width)
            {
                // fit starts at 1, so even a single character wider than the line is emitted on
                // its own and the loop always advances.
                int fit = 1;
                while (fit < rest.Length && font.MeasureText(rest[..(fit + 1)]) <= width) fit++;
                // Searches backwards for a space inside the fitting prefix or just after it; a space at index 0 is
                // ignored, so the line falls back to a hard break at fit instead of producing an
                // empty line.
                int split = rest.LastIndexOf(' ', Math.Min(fit, rest.Length - 1), Math.Min(fit, rest.Length - 1) + 1);
                // With no usable space the line is cut hard after fit characters; otherwise it
                // ends before the space, and the space is dropped by the TrimStart below.
                int end = split > 0 ? split : fit;
                result.Add(rest[..end]); rest = rest[end..].TrimStart();
            }
            result.Add(rest);
        }
        return result;
    }

    /// <summary>
    /// Widths are shared out in proportion to the weights; a non-positive total is treated as 1 to
    /// avoid dividing by zero.
    /// </summary>
    public static float[] ColumnWidths(ReferencePrintTable table, float width, SKFont bold)
    {
        float total = table.Weights.Sum();
        var result = table.Weights.Select(w => width * w / (total <= 0 ? 1 : total)).ToArray();
        EnforceHeaderMinWidths(result, table, bold);
        return result;
    }

    /// <summary>
    /// Keeps each header cell at least as wide as its longest word plus 8 points of padding, four
    /// on each side as drawn by Pdf, while keeping the total width unchanged.
    /// </summary>
    private static void EnforceHeaderMinWidths(float[] widths, ReferencePrintTable table, SKFont bold)
    {
        // Spanning title rows have fewer cells than columns, so only a real header row with one
        // cell per column qualifies.
        var header = table.Rows.FirstOrDefault(r => r.Header && r.Cells.Count == widths.Length);
        if (header is null) return;
        float available = widths.Sum();
        var need = new float[widths.Length];
        for (int i = 0; i < widths.Length; i++)
            need[i] = Math.Min(available, LongestWord(header.Cells[i].Text, bold) + 8);
        float deficit = 0, surplus = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            if (widths[i] < need[i]) deficit += need[i] - widths[i];
            else surplus += widths[i] - need[i];
        }
        if (deficit <= 0) return;
        // When other columns have spare room, short columns get their need and the rest give up
        // space in proportion to their spare. Example: widths 100, 20 with needs 30, 50 give
        // deficit 30 and surplus 70, so the result is 70, 50.
        if (surplus >= deficit)
            for (int i = 0; i < widths.Length; i++) widths[i] = widths[i] < need[i] ? need[i] : widths[i] - (widths[i] - need[i]) * deficit / surplus;
        else
        {
            // Otherwise no column can keep more than it needs, and the needs are scaled to fill
            // the available width.
            float total = need.Sum();
            for (int i = 0; i < widths.Length; i++) widths[i] = need[i] * available / (total <= 0 ? 1 : total);
        }
    }

    private static float LongestWord(string text, SKFont font) => (text ?? "").Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(w => font.MeasureText(w)).DefaultIfEmpty(0).Max();

    public static SKColor BandColor(SKColor primary, int index) => Tint(primary, index % 2 == 0 ? .12f : .26f);
    public static string BandHex(string primaryHex, int index) => PrintText.Hex(BandColor(SKColor.Parse(primaryHex), index));
    /// <summary>
    /// Blends each channel toward white, keeping amount of the colour: a channel of 0 at .12
    /// becomes 255 - 255 * .12 = 224.4, rounded to 224. Even bands use the lighter tint.
    /// </summary>
    private static SKColor Tint(SKColor c, float amount) => new((byte)Math.Round(255 - (255 - c.Red) * amount), (byte)Math.Round(255 - (255 - c.Green) * amount), (byte)Math.Round(255 - (255 - c.Blue) * amount));
    /// <summary>
    /// Each text line takes 10 points; the band adds padding above and below plus the gap beneath.
    /// </summary>
    private static float BandHeight(int lines) => lines * 10 + 2 * BandPadding + BandGap;
    /// <summary>
    /// Height of the title band plus the first row group, used by Pdf to avoid leaving a title
    /// alone at the bottom of a page.
    /// </summary>
    public static float LeadHeight(ReferencePrintTable table, float width, float pageTop, float bottom)
    {
        using var font = new SKFont(PrintFonts.Regular, 7); using var bold = new SKFont(PrintFonts.Bold, 7);
        return LeadHeight(table, width, pageTop, bottom, font, bold);
    }

    private static float LeadHeight(ReferencePrintTable table, float width, float pageTop, float bottom, SKFont font, SKFont bold)
    {
        // The room for the first group is a full page minus the title band, so an oversized group
        // is capped at what a fresh page could hold.
        var widths = ColumnWidths(table, width, bold); float sect = BandHeight(Wrap(table.Title, width - 8, bold).Count);
        return sect + (table.Rows.Count == 0 ? 0 : GroupNeed(table.Rows, 0, widths, font, bold, bottom - pageTop - sect));
    }

    /// <summary>
    /// Adds the rows chained by KeepNext after index, stopping after the first row without it.
    /// </summary>
    private static float GroupNeed(IReadOnlyList<ReferencePrintRow> rows, int index, float[] widths, SKFont font, SKFont bold, float room)
    {
        float own = RowHeight(rows[index], widths, font, bold), need = own;
        if (rows[index].KeepNext) for (int i = index + 1; i < rows.Count; i++) { need += RowHeight(rows[i], widths, font, bold); if (!rows[i].KeepNext) break; }
        // When the whole chain fits it is returned in full; otherwise only the row itself plus a
        // fixed 28 points when it is chained, capped at room.
        return need <= room ? need : Math.Min(own + (rows[index].KeepNext ? 28 : 0), room);
    }

    /// <summary>
    /// The tallest cell sets the row height: wrapped lines times 10 plus 8 points of vertical
    /// padding.
    /// </summary>
    private static float RowHeight(ReferencePrintRow row, float[] widths, SKFont font, SKFont bold)
    {
        int at = 0, lines = 1;
        foreach (var cell in row.Cells)
        {
            float span = widths.Skip(at).Take(cell.Span).Sum(); at += cell.Span;
            lines = Math.Max(lines, Wrap(cell.Text, Math.Max(1, span - 8), row.Header || row.Bold ? bold : font).Count);
        }
        return lines * 10 + 8;
    }

    /// <summary>
    /// canvas is a function because newPage may replace the page canvas, so every draw asks for the
    /// current one. y is advanced by the local functions and the new position is returned.
    /// </summary>
    public static float Pdf(ReferencePrintTable table, Func<SKCanvas> canvas, Action newPage, float pageTop, float y, float left, float width, float bottom,
        SKColor primaryColor, SKColor panelColor, int band = 0)
    {
        using var font = new SKFont(PrintFonts.Regular, 7); using var bold = new SKFont(PrintFonts.Bold, 7);
        using var bandPaint = new SKPaint { Color = BandColor(primaryColor, band) };
        using var textPaint = new SKPaint { Color = new SKColor(33, 41, 54), IsAntialias = true };
        using var primary = new SKPaint { Color = primaryColor, IsAntialias = true };
        using var panel = new SKPaint { Color = panelColor };
        using var border = new SKPaint { Color = primaryColor.WithAlpha(100), Style = SKPaintStyle.Stroke, StrokeWidth = .4f };
        var widths = ColumnWidths(table, width, bold);
        ReferencePrintRow? activeHeader = null;
        bool repeatHeader = false;
        // Draws the tinted title band at y and moves y below it, including the gap.
        void Title()
        {
            var titleLines = Wrap(table.Title, width - 8, bold);
            canvas().DrawRect(new SKRect(left, y, left + width, y + titleLines.Count * 10 + 2 * BandPadding), bandPaint);
            for (int i = 0; i < titleLines.Count; i++) canvas().DrawText(titleLines[i], left + 4, y + BandPadding + 8 + i * 10, SKTextAlign.Left, bold, primary);
            y += BandHeight(titleLines.Count);
        }
        // After a page break the title is always redrawn; the header is repeated only for a data
        // row. Its height is capped so at least 18 points are kept, and lines that would overflow
        // the capped cell are skipped.
        void NextPage()
        {
            newPage(); y = pageTop; Title();
            if (!repeatHeader || activeHeader is null) return;
            float hh = Math.Min(RowHeight(activeHeader, widths, font, bold), Math.Max(18, bottom - y - 28)), cx = left; int ac = 0;
            foreach (var cell in activeHeader.Cells)
            {
                float cw = widths.Skip(ac).Take(cell.Span).Sum(); ac += cell.Span; var rect = new SKRect(cx, y, cx + cw, y + hh);
                canvas().DrawRect(rect, panel); canvas().DrawRect(rect, border);
                canvas().Save(); canvas().ClipRect(rect); var lines = Wrap(cell.Text, Math.Max(1, cw - 8), bold);
                float top = Math.Max(2, (hh - lines.Count * 10) / 2);
                for (int k = 0; k < lines.Count && (k + 1) * 10 <= hh; k++) canvas().DrawText(lines[k], cx + 4, y + top + 8 + k * 10, SKTextAlign.Left, bold, primary);
                canvas().Restore(); cx += cw;
            }
            y += hh;
        }
        // Moving to a new page is skipped when y is already at the page top, since a new page
        // could not offer more room.
        if (y > pageTop && y + LeadHeight(table, width, pageTop, bottom, font, bold) > bottom) { newPage(); y = pageTop; }
        Title();
        for (int ri = 0; ri < table.Rows.Count; ri++)
        {
            ReferencePrintRow row = table.Rows[ri];
            // Only rows that are neither a header nor chained to the next row cause the header to
            // be repeated after a break.
            repeatHeader = !row.Header && !row.KeepNext;
            if (row.Header) activeHeader = row;
            var rowFont = row.Header || row.Bold ? bold : font;
            var cellWidths = new List<float>(); int col = 0;
            foreach (var cell in row.Cells) { cellWidths.Add(widths.Skip(col).Take(cell.Span).Sum()); col += cell.Span; }
            var lines = row.Cells.Select((c, i) => Wrap(c.Text, Math.Max(1, cellWidths[i] - 8), rowFont)).ToArray();
            int lineCount = lines.Max(v => v.Count);
            float rowH = lineCount * 10 + 8;
            // avail is the space on a fresh page after the title and any repeated header, the most
            // a page could give this row.
            float avail = bottom - pageTop - BandHeight(Wrap(table.Title, width - 8, bold).Count);
            if (repeatHeader && activeHeader is not null) avail -= Math.Min(RowHeight(activeHeader, widths, font, bold), Math.Max(18, avail - 28));
            float need = GroupNeed(table.Rows, ri, widths, font, bold, avail);
            // A row that could fit on some page starts a new page when its group does not fit
            // here; rows taller than a page stay put and are split below.
            if (rowH <= avail && y + need > bottom) NextPage();
            int at = 0;
            while (at < lineCount)
            {
                // Lines that fit above bottom after the padding: with 50 points left this gives
                // (50 - 8) / 10 = 4 lines in a 48-point slice.
                int lpp = (int)((bottom - y - 8) / 10);
                if (lpp < 1) { NextPage(); continue; }
                int take = Math.Min(lpp, lineCount - at), h = take * 10 + 8; float cx = left;
                for (int i = 0; i < row.Cells.Count; i++)
                {
                    var rect = new SKRect(cx, y, cx + cellWidths[i], y + h);
                    if (row.Header) canvas().DrawRect(rect, panel);
                    canvas().DrawRect(rect, border); canvas().Save(); canvas().ClipRect(rect);
                    var cellLines = lines[i]; int visible = Math.Min(take, cellLines.Count - at);
                    // Header text is centred vertically in its slice; other cells start 2 points
                    // from the top.
                    float top = row.Header ? Math.Max(2, (h - visible * 10) / 2) : 2;
                    for (int k = 0; k < take && k + at < cellLines.Count; k++)
                        canvas().DrawText(cellLines[k + at], cx + 4, y + top + 8 + k * 10, SKTextAlign.Left, rowFont, row.Header ? primary : textPaint);
                    canvas().Restore(); cx += cellWidths[i];
                }
                // Any remaining lines of a split row continue on a new page, after the title and
                // the repeated header.
                y += h; at += take; if (at < lineCount) NextPage();
            }
        }
        // 10 points of space are left after the table.
        return y + 10;
    }

    public static void Docx(StringBuilder body, ReferencePrintTable table, string primary, string panel, string border, bool landscape, int band = 0)
    {
        static string E(string t) => WebUtility.HtmlEncode(t);
        body.Append($"<w:p><w:pPr><w:keepNext/><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{BandHex(primary, band)}\"/><w:spacing w:before=\"160\" w:after=\"60\"/><w:ind w:left=\"80\" w:right=\"80\"/></w:pPr><w:r><w:rPr><w:b/><w:color w:val=\"{primary}\"/></w:rPr><w:t>{E(table.Title)}</w:t></w:r></w:p>");
        // Usable text width in twips for landscape or portrait pages.
        int available = landscape ? 15398 : 10466;
        var dx = table.Weights.Select(w => (int)Math.Round(available * w / table.Weights.Sum())).ToArray();
        // Rounding can leave the column sum off by a few twips; the last column absorbs the
        // difference so the grid matches the width exactly. Example: three equal weights in
        // portrait round to 3489 each, and the last becomes 3488. Header minimum widths are not
        // applied on this path.
        dx[^1] += available - dx.Sum();
        // pct width 5000 means the full width in fiftieths of a percent; the fixed layout makes
        // Word use the grid widths below.
        body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"pct\"/><w:tblLayout w:type=\"fixed\"/><w:tblBorders>");
        foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            body.Append($"<w:{side} w:val=\"single\" w:sz=\"4\" w:color=\"{border}\"/>");
        body.Append("</w:tblBorders></w:tblPr><w:tblGrid>");
        foreach (int w in dx) body.Append($"<w:gridCol w:w=\"{w.ToString(CultureInfo.InvariantCulture)}\"/>");
        body.Append("</w:tblGrid>");
        foreach (var row in table.Rows)
        {
            body.Append("<w:tr>"); int col = 0;
            foreach (var cell in row.Cells)
            {
                // A spanning cell's width is the sum of the grid columns it covers, matching the
                // gridSpan written next.
                int width = dx.Skip(col).Take(cell.Span).Sum(); col += cell.Span;
                body.Append($"<w:tc><w:tcPr><w:tcW w:w=\"{width.ToString(CultureInfo.InvariantCulture)}\" w:type=\"dxa\"/>");
                if (cell.Span > 1) body.Append($"<w:gridSpan w:val=\"{cell.Span.ToString(CultureInfo.InvariantCulture)}\"/>");
                if (row.Header) body.Append($"<w:shd w:fill=\"{panel}\"/>");
                body.Append($"<w:tcMar><w:top w:w=\"60\" w:type=\"dxa\"/><w:left w:w=\"80\" w:type=\"dxa\"/><w:bottom w:w=\"60\" w:type=\"dxa\"/><w:right w:w=\"80\" w:type=\"dxa\"/></w:tcMar>{(row.Header ? "<w:vAlign w:val=\"center\"/>" : "")}</w:tcPr><w:p><w:pPr><w:spacing w:after=\"0\"/>");
                // keepNext on the paragraph asks Word to keep this row on the same page as the
                // next one, mirroring the PDF grouping.
                if (row.KeepNext) body.Append("<w:keepNext/>");
                if (cell.Html is not null) body.Append("</w:pPr>").Append(RegistryPrintRenderer.WordRichText(cell.Html)).Append("</w:p></w:tc>");
                else
                {
                    // Size 14 is in half-points, 7 points like the PDF fonts; newlines become w:br
                    // breaks, with each piece HTML-encoded.
                    body.Append("</w:pPr><w:r><w:rPr><w:sz w:val=\"14\"/>");
                    if (row.Header || row.Bold) body.Append("<w:b/>");
                    body.Append("</w:rPr><w:t xml:space=\"preserve\">").Append(string.Join("</w:t><w:br/><w:t xml:space=\"preserve\">", cell.Text.Split('\n').Select(E))).Append("</w:t></w:r></w:p></w:tc>");
                }
            }
            body.Append("</w:tr>");
        }
        body.Append("</w:tbl><w:p/>");
    }
}
