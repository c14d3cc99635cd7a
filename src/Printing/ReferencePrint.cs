/*
 * Turns a record's reference categories into printable tables and renders them to PDF or to Word
 * markup. Section picks and sorts the categories and rows, then Build turns one category into a
 * ReferencePrintTable of rows, spanning cells, column weights and a title, which Pdf and Docx both
 * read unchanged. On the PDF side, ColumnWidths turns weights into points and widens columns whose
 * header words would not fit. LeadHeight, GroupNeed and RowHeight measure rows with the same
 * wrapping and 10-point line pitch that drawing uses, and Pdf draws row by row, moving to a new
 * page through the caller's callbacks and splitting rows taller than the room left. Docx writes
 * the same table into the caller's StringBuilder and leaves page flow to Word.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Syrilio.Riferimenti;
using SkiaSharp;

namespace Syrilio.Printing;

/// Sezione riferimenti: nessun DAO, nessuna connessione; riferimenti read-only sincroni.
public static class ReferencePrint
{
    /// <summary>
    /// Italian-culture comparison that ignores case, used to order rows by their descriptions.
    /// </summary>
    private static readonly StringComparer Italian =
        StringComparer.Create(CultureInfo.GetCultureInfo("it-IT"), true);

    /// <summary>
    /// In points: the padding above and below the title text inside its tinted band, and the gap
    /// left under the band before the table.
    /// </summary>
    private const float BandPadding = 3, BandGap = 4;

    /// <summary>
    /// Keeps only categories that have rows, ordered by Sequenza. Rows sort by destination and then
    /// by contact description, with null counting as empty, and Id breaks ties so equal
    /// descriptions still print in a fixed order.
    /// </summary>
    public static RegistryPrintSection Section(RiferimentiView source) => new
    (
        "riferimenti",
        "Riferimenti",
        [],
        source.Categories
              .Where(c => c.Rows.Count > 0).OrderBy(c => c.Sequenza)
              .Select(c => c with { Rows = c.Rows.OrderBy(r => r.DestinationDescr ?? "", Italian)
                                                 .ThenBy(r => r.ContactDescr ?? "", Italian)
                                                 .ThenBy(r => r.Id).ToArray() })
              .ToArray()
    );

    // ---- costruzione prima del disegno (Pdf e Docx consumano la stessa struttura) ----
    public static ReferencePrintTable Build(RefCategory category, RecordPrintOptions options)
    {
        // Custom fields are dropped entirely unless the options ask for them, and their presence
        // also decides below between lead columns and per-reference title rows.
        var fields = options.IncludeReferenceCustomData
            ? category.Fields.OrderBy(f => f.Sequenza).ToArray() : [];
        // && binds tighter than ||, so contact categories always show the addressee and
        // intervention categories show it only when ShowIntervento is set.
        var addressee = category.DestKord == DestinationKind.Contact ||
                        category.DestKord == DestinationKind.Intervention && category.ShowIntervento;
        if (options.ReferenceLayout == "minimal")
        {
            // In the minimal layout every field weighs at least 1, so a zero width still gets a
            // share.
            int total = fields.Sum(f => Math.Max(1, f.Width));
            var columns = new List<string> { "Tipo", "Valore" }.Concat(fields.Select(f => f.Name)).ToArray();
            var flat = new List<ReferencePrintRow>
            {
                new([.. columns.Select(h => new ReferencePrintCell(h))], true, true)
            };
            foreach (var reference in category.Rows)
            {
                // Destination and addressee are joined with " - ", and blank parts are dropped so
                // a missing contact leaves no dangling separator.
                var title = string.Join(" - ", new[]
                    { Text(reference.DestinationDescr), addressee ? Text(reference.ContactDescr) : "" }
                    .Where(v => v.Length > 0));
                var row = new List<ReferencePrintCell> { new(Text(category.Name)), new(title) };
                row.AddRange(fields.Select(f =>
                    new ReferencePrintCell(Text(PrintValue.Reference(f, reference.Values.GetValueOrDefault(f.FieldId))))));
                flat.Add(new(row));
            }
            // Fixed weights of 44 for the category column and 141 for the description, and the
            // fields split another 141 in proportion to their widths. With field widths 2 and 0
            // the total is 3, so they get 94 and 47.
            return new ReferencePrintTable(category.Name,
                [44, 141, .. fields.Select(f => 141f * Math.Max(1, f.Width) / total)], flat, true);
        }
        // Any layout other than minimal or compact is handled as the detailed one.
        bool compact = options.ReferenceLayout == "compact";

        var headers = new List<string>();
        var weights = new List<float>();
        // Lead columns appear in compact mode, or in detailed mode when there are no fields to
        // show. Otherwise each reference's description goes into its own title row.
        if (compact || fields.Length == 0) { headers.Add("Riferimento"); weights.Add(category.DescrWidth); }
        if (addressee)
        {
            if (compact || fields.Length == 0)
            {
                headers.Add(category.DestKord == DestinationKind.Contact ? "Contatto" : "Intervento");
                weights.Add(category.DetailWidth);
            }
        }
        headers.AddRange(fields.Select(f => f.Name));
        weights.AddRange(fields.Select(f => (float)f.Width));
        // Non-positive weights fall back to the smallest positive one, or to 1 if none is
        // positive. Custom columns, which come after the lead ones, are then scaled by CdataZoom
        // percent, or by 100 when it is unset. Example: weights 0, 30, 0 with zoom 150 give a
        // fallback of 30 and final weights of 30, 45 and 45.
        var configured = weights.Where(w => w > 0);
        float fallback = configured.DefaultIfEmpty(1).Min();
        int customStart = weights.Count - fields.Length;
        for (int i = 0; i < weights.Count; i++)
            weights[i] = (weights[i] > 0 ? weights[i] : fallback)
                       * (i >= customStart ? (category.CdataZoom > 0 ? category.CdataZoom : 100) / 100f : 1);
        var rows = new List<ReferencePrintRow>();
        var header = new ReferencePrintRow(headers.Select(h => new ReferencePrintCell(h)).ToArray(), true, true);
        // With lead columns the header row is printed once at the top. In the detailed layout it
        // is added again under each reference's title row.
        if (compact || fields.Length == 0) rows.Add(header);
        foreach (var reference in category.Rows)
        {
            var lead = new List<ReferencePrintCell>();
            if (compact || fields.Length == 0)
            {
                lead.Add(new ReferencePrintCell(Text(reference.DestinationDescr)));
                if (addressee) lead.Add(new ReferencePrintCell(Text(reference.ContactDescr)));
            }
            else
            {
                // Detailed layout with fields: each reference opens with a single cell spanning
                // every column that holds its description, then the header row, then its values
                // row.
                rows.Add(new ReferencePrintRow(
                    [new ReferencePrintCell(string.Join(" - ", new[]
                        { Text(reference.DestinationDescr), addressee ? Text(reference.ContactDescr) : "" }
                        .Where(v => v.Length > 0)), headers.Count)], false, true, true));
                rows.Add(header);
            }
            lead.AddRange(fields.Select(f =>
            {
                // When the raw value is HTML the cell keeps it next to its plain text, so the Word
                // output can render it as rich text while the PDF draws the plain form.
                string value = reference.Values.GetValueOrDefault(f.FieldId);
                return new ReferencePrintCell(Text(PrintValue.Reference(f, value)), 1,
                    PrintText.IsHtml(value) ? value : null);
            }));
            rows.Add(new ReferencePrintRow(lead));
        }
        return new ReferencePrintTable(category.Name, weights, rows);
    }

    /// <summary>
    /// A literal "NULL", in any case and with surrounding spaces, prints as empty. Any other value
    /// goes through PrintText.Plain.
    /// </summary>
    private static string Text(string? value) =>
        value?.Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase) == true ? "" : PrintText.Plain(value);

    /// <summary>
    /// Greedy wrapper shared by measuring and drawing, so both agree on line counts. Carriage
    /// returns are removed and each explicit line is wrapped on its own. The remainder is always
    /// added, so empty text yields one empty line and blank lines survive.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string value, float width, SKFont font)
    {
        var lines = new List<string>();
        foreach (string raw in value.Replace("\r", "").Split('\n'))
        {
            string rest = raw;
            while (rest.Length > 0 && font.MeasureText(rest) > width)
            {
                // Grows the longest prefix that still fits. It is at least one character, so a
                // single glyph wider than the column still makes progress.
                int n = 1;
                while (n < rest.Length && font.MeasureText(rest[..(n + 1)]) <= width) n++;
                // Searches backward from the character just after the fitting prefix for a space and
                // breaks there if it is past the first character. Otherwise the word is cut mid-way,
                // and leading spaces on the next line are trimmed.
                int space = rest.LastIndexOf(' ', Math.Min(n, rest.Length - 1), Math.Min(n, rest.Length - 1) + 1);
                int take = space > 0 ? space : n;
                lines.Add(rest[..take]);
                rest = rest[take..].TrimStart();
            }
            lines.Add(rest);
        }
        return lines;
    }

    /// <summary>
    /// Columns get width in proportion to their weights, dividing by 1 when the total is not
    /// positive, and header captions are then given room.
    /// </summary>
    public static float[] ColumnWidths(ReferencePrintTable table, float width, SKFont bold)
    {
        float total = table.Weights.Sum();
        var widths = table.Weights.Select(w => width * w / (total <= 0 ? 1 : total)).ToArray();
        EnforceHeaderMinWidths(widths, table, bold);
        return widths;
    }

    /// La larghezza minima non può far sforare l'area; si recuperano larghezze
    /// dagli altri campi.
    private static void EnforceHeaderMinWidths(float[] widths, ReferencePrintTable table, SKFont bold)
    {
        // Only a header row with one cell per column counts, so spanning title rows are ignored.
        // Without such a row the proportional widths stand.
        var header = table.Rows.FirstOrDefault(r => r.Header && r.Cells.Count == widths.Length);
        if (header is null) return;
        float width = widths.Sum();
        var minimum = new float[widths.Length];
        for (int i = 0; i < widths.Length; i++)
            minimum[i] = Math.Min(width, LongestWord(header.Cells[i].Text, bold) + 8);
        float deficit = 0, available = 0;
        for (int i = 0; i < widths.Length; i++)
            if (widths[i] < minimum[i]) deficit += minimum[i] - widths[i];
            else available += widths[i] - minimum[i];
        if (deficit <= 0) return;
        // When the other columns' surplus covers the deficit, short columns rise to their minimum
        // and every other column gives up a part proportional to its own surplus, so the total is
        // kept. Example: widths 20 and 80 with minimums 40 and 30 give a deficit of 20 and a
        // surplus of 50, so the result is 40 and 60.
        if (available >= deficit)
            for (int i = 0; i < widths.Length; i++)
                widths[i] = widths[i] < minimum[i]
                    ? minimum[i] : widths[i] - (widths[i] - minimum[i]) * deficit / available;
        else
        {
            // Otherwise every column is resized in proportion to its minimum so that together they
            // exactly fill the width.
            float minimumTotal = minimum.Sum();
            for (int i = 0; i < widths.Length; i++)
                widths[i] = minimum[i] * width / (minimumTotal <= 0 ? 1 : minimumTotal);
        }
    }

    /// <summary>
    /// Null or blank text measures 0.
    /// </summary>
    private static float LongestWord(string text, SKFont font) =>
        (text ?? "").Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => font.MeasureText(w)).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Alternating band shades: even indexes blend 12% of the primary colour into white and odd
    /// ones 26%.
    /// </summary>
    public static SKColor BandColor(SKColor primary, int index) =>
        Tint(primary, index % 2 == 0 ? 0.12f : 0.26f);

    public static string BandHex(string primaryHex, int index) =>
        PrintText.Hex(BandColor(SKColor.Parse(primaryHex), index));

    /// <summary>
    /// Blends each channel toward white. A channel of 0 at 0.12 becomes round(255 - 255 × 0.12) =
    /// 224, and a channel of 255 stays 255.
    /// </summary>
    private static SKColor Tint(SKColor c, float amount) => new(
        (byte)Math.Round(255 - (255 - c.Red) * amount),
        (byte)Math.Round(255 - (255 - c.Green) * amount),
        (byte)Math.Round(255 - (255 - c.Blue) * amount));

    // ---- PDF -------------------------------------------------------------------
    private static float BandHeight(int lines) => lines * 10 + 2 * BandPadding + BandGap;

    /// <summary>
    /// Height the start of the table needs: the title band plus the first row together with any
    /// rows chained to it, measured with the same 7-point fonts Pdf draws with. Pdf calls the
    /// private overload to decide whether to start on a new page.
    /// </summary>
    public static float LeadHeight(ReferencePrintTable table, float width, float pageTop, float bottom)
    {
        using var font = new SKFont(PrintFonts.Regular, 7);
        using var bold = new SKFont(PrintFonts.Bold, 7);
        return LeadHeight(table, width, pageTop, bottom, font, bold);
    }

    private static float LeadHeight(ReferencePrintTable table, float width, float pageTop, float bottom,
        SKFont font, SKFont bold)
    {
        var widths = ColumnWidths(table, width, bold);
        // The title wraps within the width less 8 to match the band's 4-point text inset, and
        // minimal tables have no band.
        float band = table.Minimal ? 0 : BandHeight(Wrap(table.Title, width - 8, bold).Count);
        return band + (table.Rows.Count == 0 ? 0
            : GroupNeed(table.Rows, 0, widths, font, bold, bottom - pageTop - band));
    }

    /// Misura reale di ogni riga contro il range fisso che l'impaginatore passa
    /// poi a `Pdf`.
    private static float GroupNeed(IReadOnlyList<ReferencePrintRow> rows, int index, float[] widths,
        SKFont font, SKFont bold, float room)
    {
        // Starts from this row's height and, while rows are marked KeepNext, adds the following
        // rows up to and including the first one that is not.
        float height = RowHeight(rows[index], widths, font, bold), total = height;
        if (rows[index].KeepNext)
            for (int i = index + 1; i < rows.Count; i++)
            {
                total += RowHeight(rows[i], widths, font, bold);
                if (!rows[i].KeepNext) break;
            }
        // When the whole group fits in the room, its height is the need. Otherwise the need is
        // this row alone plus 28 points when it must stay with the next, capped at the room, so a
        // group taller than a page only asks for room to begin.
        return total <= room ? total : Math.Min(height + (rows[index].KeepNext ? 28 : 0), room);
    }

    private static float RowHeight(ReferencePrintRow row, float[] widths, SKFont font, SKFont bold)
    {
        // Each cell wraps within its spanned columns less 8 points, and the tallest cell decides
        // at 10 points per line plus 8 of padding. Example: 3 lines give 38.
        int offset = 0, lines = 1;
        foreach (var cell in row.Cells)
        {
            float span = widths.Skip(offset).Take(cell.Span).Sum(); offset += cell.Span;
            lines = Math.Max(lines, Wrap(cell.Text, Math.Max(1, span - 8),
                row.Header || row.Bold ? bold : font).Count);
        }
        return lines * 10 + 8;
    }

    /// <summary>
    /// Draws the table from y and returns the y below it plus a 10-point gap. canvas is called for
    /// every draw, so drawing after newPage uses whatever canvas it then returns. The local
    /// functions share y, activeHeader and repeatHeader, and they advance or read them.
    /// </summary>
    public static float Pdf(ReferencePrintTable table, Func<SKCanvas> canvas, Action newPage,
        float pageTop, float y, float left, float width, float bottom,
        SKColor primaryColor, SKColor panelColor, SKColor headingColor, SKColor alternateColor, int band = 0)
    {
        using var font = new SKFont(PrintFonts.Regular, 7);
        using var bold = new SKFont(PrintFonts.Bold, 7);
        using var bandPaint = new SKPaint { Color = BandColor(primaryColor, band) };
        using var textDark = new SKPaint { Color = new SKColor(33, 41, 54), IsAntialias = true };
        using var primary = new SKPaint { Color = primaryColor, IsAntialias = true };
        using var panel = new SKPaint { Color = panelColor };
        using var heading = new SKPaint { Color = headingColor };
        using var alternate = new SKPaint { Color = alternateColor };
        using var border = new SKPaint { Color = primaryColor.WithAlpha(100), Style = SKPaintStyle.Stroke, StrokeWidth = .4f };
        var widths = ColumnWidths(table, width, bold);
        // activeHeader is the last header row met, and repeatHeader says whether a break at the
        // current row redraws it.
        ReferencePrintRow? activeHeader = null; bool repeatHeader = false;
        var titleLines = Wrap(table.Title, width - 8, bold);

        // Minimal tables get fills only, for the header and even rows, with rules between rows.
        // The other layouts outline every cell and fill headers with the panel colour.
        void CellBackground(SKRect rect, bool header, bool zebra)
        {
            if (table.Minimal)
            {
                if (header) canvas().DrawRect(rect, heading);
                else if (zebra) canvas().DrawRect(rect, alternate);
            }
            else
            {
                if (header) canvas().DrawRect(rect, panel);
                canvas().DrawRect(rect, border);
            }
        }

        void MinimalRule(float ruleY)
        {
            if (table.Minimal)
                canvas().DrawLine(left, ruleY, left + width, ruleY, border);
        }

        void Title()
        {
            if (table.Minimal) return;
            // The band spans the title lines plus padding, and y then advances by the full band
            // height, gap included.
            canvas().DrawRect(new SKRect(left, y, left + width,
                y + titleLines.Count * 10 + 2 * BandPadding), bandPaint);
            for (int i = 0; i < titleLines.Count; i++)
                PrintText.Draw(canvas(), titleLines[i], left + 4,
                    y + BandPadding + 8 + i * 10, SKTextAlign.Left, bold, primary);
            y += BandHeight(titleLines.Count);
        }

        // Page break: resets y to the top, redraws the title band, and redraws the current header
        // when the break falls inside a data row.
        void NextPage()
        {
            newPage(); y = pageTop; Title();
            if (!repeatHeader || activeHeader is null) return;
            // The header height is capped to leave 28 points for content, but it is never under
            // 18. Only lines that fully fit are drawn, centred vertically.
            float headerHeight = Math.Min(RowHeight(activeHeader, widths, font, bold),
                Math.Max(18, bottom - y - 28));
            float x = left; int cell = 0;
            foreach (var header in activeHeader.Cells)
            {
                float span = widths.Skip(cell).Take(header.Span).Sum(); cell += header.Span;
                var rect = new SKRect(x, y, x + span, y + headerHeight);
                CellBackground(rect, true, false);
                canvas().Save(); canvas().ClipRect(rect);
                var lines = Wrap(header.Text, Math.Max(1, span - 8), bold);
                float inset = Math.Max(2, (headerHeight - lines.Count * 10) / 2);
                for (int i = 0; i < lines.Count && (i + 1) * 10 <= headerHeight; i++)
                    PrintText.Draw(canvas(), lines[i], x + 4f, y + inset + 8 + i * 10,
                        SKTextAlign.Left, bold, primary);
                canvas().Restore(); x += span;
            }
            MinimalRule(y + headerHeight); y += headerHeight;
        }

        // Moves on only when something is already on the page. At the page top the table starts
        // whatever its size.
        if (y > pageTop && y + LeadHeight(table, width, pageTop, bottom, font, bold) > bottom)
        {
            newPage(); y = pageTop;
        }
        Title();

        for (int index = 0; index < table.Rows.Count; index++)
        {
            var row = table.Rows[index];
            // A break at a header row or at a KeepNext row does not redraw the header.
            repeatHeader = !row.Header && !row.KeepNext;
            if (row.Header) activeHeader = row;
            var rowFont = row.Header || row.Bold ? bold : font;
            var cellWidths = new List<float>(); int offset = 0;
            foreach (var cell in row.Cells)
            { cellWidths.Add(widths.Skip(offset).Take(cell.Span).Sum()); offset += cell.Span; }
            var wrapped = row.Cells.Select((cell, i) =>
                Wrap(cell.Text, Math.Max(1, cellWidths[i] - 8), rowFont)).ToArray();
            int lineCount = wrapped.Max(v => v.Count);
            float height = lineCount * 10 + 8;
            // Room on a fresh page: below the title band and any repeated header, with the same
            // caps NextPage applies.
            float availableHeight = bottom - pageTop - (table.Minimal ? 0 : BandHeight(titleLines.Count));
            if (repeatHeader && activeHeader is not null)
                availableHeight -= Math.Min(RowHeight(activeHeader, widths, font, bold),
                    Math.Max(18, availableHeight - 28));
            float need = GroupNeed(table.Rows, index, widths, font, bold, availableHeight);
            // Breaks early only when the row alone fits a fresh page but its group does not fit
            // here. Taller rows are split into chunks below instead.
            if (height <= availableHeight && y + need > bottom) NextPage();

            int start = 0;
            while (start < lineCount)
            {
                // Counts the lines that fit in what is left of the page. If not even one fits, a
                // new page starts and the chunk is retried.
                int capacity = (int)((bottom - y - 8) / 10);
                if (capacity < 1) { NextPage(); continue; }
                int take = Math.Min(capacity, lineCount - start);
                float chunk = take * 10 + 8;
                float x = left;
                // Zebra parity follows the table row index, so the chunks of a split row share one
                // shade.
                bool zebra = index % 2 == 0;
                for (int cell = 0; cell < row.Cells.Count; cell++)
                {
                    var rect = new SKRect(x, y, x + cellWidths[cell], y + chunk);
                    CellBackground(rect, row.Header, zebra);
                    canvas().Save(); canvas().ClipRect(rect);
                    int visible = Math.Min(take, wrapped[cell].Count - start);
                    // Header text is centred vertically in its chunk, and other rows sit at the
                    // top with a 2-point inset.
                    float inset = row.Header ? Math.Max(2, (chunk - visible * 10) / 2) : 2;
                    for (int i = 0; i < take && i + start < wrapped[cell].Count; i++)
                        PrintText.Draw(canvas(), wrapped[cell][i + start],
                            x + 4, y + inset + 8 + i * 10, SKTextAlign.Left, rowFont,
                            row.Header ? primary : textDark);
                    canvas().Restore();
                    x += cellWidths[cell];
                }
                MinimalRule(y + chunk); y += chunk;
                // If lines remain, drawing continues on a new page, with the header repeated when
                // repeatHeader is set.
                if ((start += take) < lineCount) NextPage();
            }
        }
        return y + 10;
    }

    // ---- DOCX ------------------------------------------------------------------
    public static void Docx(StringBuilder body, ReferencePrintTable table,
        string primary, string panel, string border, bool landscape, int band = 0)
    {
        // Escapes text for the XML markup, and null prints as empty.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Title paragraph shaded with the band tint and kept with the table below it. Minimal
        // tables have no title paragraph.
        if (!table.Minimal)
            body.Append($"<w:p><w:pPr><w:keepNext/><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{BandHex(primary, band)}\"/><w:spacing w:before=\"160\" w:after=\"60\"/><w:ind w:left=\"80\" w:right=\"80\"/></w:pPr><w:r><w:rPr><w:b/><w:color w:val=\"{primary}\"/></w:rPr><w:t>{E(table.Title)}</w:t></w:r></w:p>");
        int available = landscape ? 15398 : 10466;
        // Weights become twips of the usable width, and the last column absorbs rounding so the
        // grid adds up exactly. Example: three equal weights on 10466 round to 3489 each, which
        // sum to 10467, so the last becomes 3488.
        var widths = table.Weights.Select(w => (int)Math.Round(available * w / table.Weights.Sum())).ToArray();
        widths[^1] += available - widths.Sum();
        // A width of 5000 in pct units means full width, and the fixed layout makes Word keep the
        // grid widths instead of fitting columns to content.
        body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"pct\"/><w:tblLayout w:type=\"fixed\"/><w:tblBorders>");
        // Minimal tables get horizontal lines only, and the others get a full grid.
        var sides = table.Minimal
            ? new[] { "top", "bottom", "insideH" }
            : new[] { "top", "left", "bottom", "right", "insideH", "insideV" };
        foreach (string side in sides)
            body.Append($"<w:{side} w:val=\"single\" w:sz=\"4\" w:color=\"{border}\"/>");
        body.Append("</w:tblBorders></w:tblPr><w:tblGrid>");
        foreach (int w in widths) body.Append($"<w:gridCol w:w=\"{w.ToString(CultureInfo.InvariantCulture)}\"/>");
        body.Append("</w:tblGrid>");
        for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            var row = table.Rows[rowIndex];
            body.Append("<w:tr>"); int offset = 0;
            // Marks minimal header rows as Word header rows, which Word repeats on each page.
            // Detailed tables carry their repeated header rows in the data itself.
            if (table.Minimal && row.Header) body.Append("<w:trPr><w:tblHeader/></w:trPr>");
            foreach (var cell in row.Cells)
            {
                // A spanning cell's width is the sum of the grid columns it covers, and gridSpan
                // tells Word how many columns that is.
                int w = widths.Skip(offset).Take(cell.Span).Sum(); offset += cell.Span;
                body.Append($"<w:tc><w:tcPr><w:tcW w:w=\"{w.ToString(CultureInfo.InvariantCulture)}\" w:type=\"dxa\"/>");
                if (cell.Span > 1) body.Append($"<w:gridSpan w:val=\"{cell.Span.ToString(CultureInfo.InvariantCulture)}\"/>");
                // Minimal: the header takes the band tint and even rows the panel colour. Other
                // layouts: only headers are filled, with the panel colour.
                string? fill = table.Minimal
                    ? (row.Header ? BandHex(primary, band) : (rowIndex % 2 == 0 ? panel : null))
                    : (row.Header ? panel : null);
                if (fill is not null) body.Append($"<w:shd w:fill=\"{fill}\"/>");
                body.Append("<w:tcMar><w:top w:w=\"60\" w:type=\"dxa\"/><w:left w:w=\"80\" w:type=\"dxa\"/><w:bottom w:w=\"60\" w:type=\"dxa\"/><w:right w:w=\"80\" w:type=\"dxa\"/></w:tcMar>");
                if (row.Header) body.Append("<w:vAlign w:val=\"center\"/>");
                body.Append("</w:tcPr><w:p><w:pPr><w:spacing w:after=\"0\"/>");
                // keepNext holds this paragraph with the next one, so chained rows stay together.
                if (row.KeepNext) body.Append("<w:keepNext/>");
                // HTML values are converted with WordRichText and skip the plain run.
                if (cell.Html is not null)
                {
                    body.Append("</w:pPr>").Append(RegistryPrintRenderer.WordRichText(cell.Html)).Append("</w:p></w:tc>");
                    continue;
                }
                // Size 14 is in half-points, which is 7 points like the PDF fonts. Line breaks in
                // the text become w:br between separately escaped text runs.
                body.Append("</w:pPr><w:r><w:rPr><w:sz w:val=\"14\"/>");
                if (table.Minimal && row.Header) body.Append($"<w:color w:val=\"{primary}\"/>");
                if (row.Header || row.Bold) body.Append("<w:b/>");
                body.Append("</w:rPr><w:t xml:space=\"preserve\">");
                body.Append(string.Join("</w:t><w:br/><w:t xml:space=\"preserve\">",
                    cell.Text.Split('\n').Select(E)));
                body.Append("</w:t></w:r></w:p></w:tc>");
            }
            body.Append("</w:tr>");
        }
        body.Append("</w:tbl><w:p/>");
    }
}
