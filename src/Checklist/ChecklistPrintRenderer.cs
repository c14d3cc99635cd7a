/*
 * Renders a checklist's description, type and numbered questions as a PDF or DOCX. Every DOCX, and
 * a PDF that is not fillable, goes through Build. Build turns each question into a titled block of
 * label/value fields, and RegistryPrintRenderer then lays those blocks out. A fillable PDF is
 * drawn instead by FillablePdf with SkiaSharp as a five-column ruled table, with a header band,
 * footer and column headings repeated on every page. Before drawing, question text is stripped of
 * HTML tags and word-wrapped to fit its column.
 */
using Syrilio.Common;
using Syrilio.Printing;
using SkiaSharp;

namespace Syrilio.Checklist;

public static class ChecklistPrintRenderer
{
    /// <summary>
    /// Options are normalized only on the fillable path, before FillablePdf reads Orientation and
    /// Style; the other path passes them to RegistryPrintRenderer as given.
    /// </summary>
    public static byte[] Pdf(RecordPrintOptions options, ChecklistDetail data, bool fillable, string company, byte[]? logo)
    {
        if (!fillable)
            return RegistryPrintRenderer.Pdf(options, Build(data, false, company, logo));
        return FillablePdf(options.Normalize(), data, company, logo);
    }

    /// <summary>
    /// A fillable DOCX uses the block layout with underscore placeholders for outcome and notes,
    /// not the ruled table that a fillable PDF gets.
    /// </summary>
    public static byte[] Docx(RecordPrintOptions options, ChecklistDetail data, bool fillable, string company, byte[]? logo) =>
        RegistryPrintRenderer.Docx(options, Build(data, fillable, company, logo));

    /// <summary>
    /// Each block title is the 1-based position plus the references, so the third question with
    /// references "Art. 5" becomes "3. Art. 5". All blocks go into a single "Domande" section.
    /// </summary>
    private static RegistryPrintData Build(ChecklistDetail data, bool fillable, string company, byte[]? logo)
    {
        var blocks = data.Domande.Select((row, index) => new RegistryPrintBlock(
            $"{index + 1}. {row.Riferimenti}",
            fillable ?
            [
                new RegistryPrintField("Domanda", row.Descrizione),
                new RegistryPrintField("Esito", "________________________________"),
                new RegistryPrintField("Note / Osservazioni", "________________________________________________________________")
            ]
            : [new RegistryPrintField("Domanda", row.Descrizione)]
        )).ToArray();
        var suffix = fillable ? "CHECK LIST COMPILABILE" : "CHECK LIST STANDARD";
        // The subtitle appends the type only when it is not blank: type "E" gives "CHECK LIST
        // STANDARD · E", and an empty type leaves just the suffix.
        return new RegistryPrintData(
            data.Descr, string.IsNullOrWhiteSpace(data.Tipologia) ? suffix : $"{suffix} · {data.Tipologia}",
            company, logo, [new RegistryPrintSection("checklist", "Domande", blocks)]);
    }

    /// <summary>
    /// Page size is in points, 595 by 842, swapped for landscape. Any style other than "midnight"
    /// or "aurora" falls back to the blue palette.
    /// </summary>
    private static byte[] FillablePdf(RecordPrintOptions options, ChecklistDetail data, string company, byte[]? logoBytes)
    {
        bool landscape = options.Orientation == "landscape";
        float width = landscape ? 842 : 595, height = landscape ? 595 : 842;
        var (primaryColor, accentColor, headerTint) = options.Style switch
        {
            "midnight" => (new SKColor(7, 22, 44), new SKColor(39, 196, 232), new SKColor(226, 243, 247)),
            "aurora" => (new SKColor(85, 35, 94), new SKColor(240, 90, 103), new SKColor(249, 229, 240)),
            _ => (new SKColor(24, 49, 83), new SKColor(31, 111, 214), new SKColor(229, 239, 252))
        };
        using var stream = new MemoryStream();
        using var pdf = SKDocument.CreatePdf(stream);
        using var font = new SKFont(PrintFonts.Regular, 7.2f); using var small = new SKFont(PrintFonts.Regular, 6.2f);
        using var boldFont = new SKFont(PrintFonts.Bold, 7.2f);
        using var text = new SKPaint { Color = new SKColor(31, 41, 55), IsAntialias = true };
        using var muted = new SKPaint { Color = new SKColor(92, 103, 118), IsAntialias = true };
        using var primary = new SKPaint { Color = primaryColor, IsAntialias = true };
        using var accent = new SKPaint { Color = accentColor, IsAntialias = true };
        using var headerFill = new SKPaint { Color = headerTint, IsAntialias = true };
        using var white = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var line = new SKPaint { Color = new SKColor(125, 139, 158), Style = SKPaintStyle.Stroke, StrokeWidth = .65f, IsAntialias = true };
        // With null or empty logo bytes no bitmap is decoded, and the header reserves zero width
        // for a logo.
        using var logo = logoBytes is { Length: > 0 } ? SKBitmap.Decode(logoBytes) : null;

        float usable = width - 60;
        // The ratios sum to 1, so the six column edges in xs run from the left margin at 30 to
        // width minus 30. In portrait, usable is 535, so the first edge is 30 and the second is
        // about 59.4.
        float[] ratios = [.055f, .18f, .445f, .12f, .20f];
        float[] xs = new float[6]; xs[0] = 30;
        for (int c = 0; c < ratios.Length; c++) xs[c + 1] = xs[c] + usable * ratios[c];
        // The logo is scaled to fit an 84 by 27 box while keeping its aspect ratio. A 200 by 100
        // logo gives min(0.42, 0.27) = 0.27, so 54 points of width are reserved.
        var header = PrintHeader.Layout("CHECK LIST\n" + data.Descr, options.IncludeCompany ? company : null, usable,
            logo is null ? 0 : logo.Width * Math.Min(84f / logo.Width, 27f / logo.Height));
        // canvas, y and page are shared by the local functions below. y is the vertical cursor
        // that every drawing step advances.
        SKCanvas? canvas = null; float y = 0; int page = 0;

        void TableHeader()
        {
            canvas!.DrawRect(new SKRect(30, y, width - 30, y + 20), headerFill);
            for (int c = 0; c <= 5; c++) canvas.DrawLine(xs[c], y, xs[c], y + 20, line);
            canvas.DrawLine(30, y, width - 30, y, line); canvas.DrawLine(30, y + 20, width - 30, y + 20, line);
            string[] labels = ["N.ro", "Riferimenti", "Domanda", "Esito", "Note/Osservazioni"];
            for (int i = 0; i < labels.Length; i++) canvas.DrawText(labels[i], xs[i] + 4, y + 13, SKTextAlign.Left, boldFont, primary);
            y += 20;
        }
        // Begin ends the current page if there is one, then starts a new page. It draws the header
        // band, the footer and the page number, and finally resets y to 13 points below the header
        // before drawing the column headings.
        void Begin()
        {
            if (canvas is not null) pdf.EndPage();
            canvas = pdf.BeginPage(width, height); page++;
            canvas.DrawRoundRect(new SKRect(30, 8, width - 30, 8 + header.Height), 2, 2, primary);
            header.Draw(canvas, 30, 8, usable, logo, white, white);
            float footer = height - 20;
            canvas.DrawLine(30, footer - 8, width - 30, footer - 8, accent);
            // The footer falls back to "Syrilio" when the company is excluded or blank, and
            // appends the current local date and time when requested.
            string foot = options.IncludeCompany && !string.IsNullOrWhiteSpace(company) ? company : "Syrilio";
            if (options.IncludeDateTime) foot += " · " + ItalianDate.ToItalianDateTime(DateTime.Now);
            canvas.DrawText(foot, 30, footer, SKTextAlign.Left, small, muted);
            if (options.IncludePageNumbers) canvas.DrawText($"Pagina {page}", width - 30, footer, SKTextAlign.Right, small, muted);
            y = 8 + header.Height + 13;
            TableHeader();
        }

        Begin();
        foreach (var (row, index) in data.Domande.Select((row, index) => (row, index)))
        {
            var riferimenti = Lines(row.Riferimenti, xs[2] - xs[1]);
            var domanda = Lines(row.Descrizione, xs[3] - xs[2]);
            // Row height is 9 points per wrapped line plus 10, with a floor of 44 to leave writing
            // room. Five lines give 55; three lines give 37, which is raised to 44.
            int linesCount = Math.Max(44, Math.Max(riferimenti.Count, domanda.Count) * 9 + 10);
            // A new page starts when the row would pass 36 points above the bottom edge, which
            // keeps rows clear of the footer rule.
            if (y + linesCount > height - 36) Begin();
            float top = y, bottom = y + linesCount;
            for (int c = 0; c <= 5; c++) canvas!.DrawLine(xs[c], top, xs[c], bottom, line);
            canvas!.DrawLine(30, top, width - 30, top, line); canvas.DrawLine(30, bottom, width - 30, bottom, line);
            // Only the number, references and question cells get text; the outcome and notes cells
            // stay empty for handwriting.
            canvas.DrawText((index + 1).ToString(), xs[0] + 4, top + 11, SKTextAlign.Left, font, text);
            Text(riferimenti, xs[1], top, bottom); Text(domanda, xs[2], top, bottom);
            y = bottom;
        }
        if (canvas is null) Begin();
        // EndPage closes the last page opened by Begin, and Close finishes the PDF before the
        // stream is copied out.
        pdf.EndPage(); pdf.Close();
        return stream.ToArray();

        void Text(IReadOnlyList<string> lines, float x, float top, float bottom)
        {
            // The first baseline sits 11 points below the row top, and each further line is 9
            // points lower. Drawing stops once a baseline would fall within 4 points of the row
            // bottom.
            float ty = top + 11;
            foreach (string entry in lines) { if (ty > bottom - 4) return; canvas!.DrawText(entry, x + 4, ty, SKTextAlign.Left, font, text); ty += 9; }
        }

        // Tags are replaced by spaces, entities are decoded and carriage returns are dropped. Each
        // newline-separated paragraph is then wrapped greedily, measured with the regular font
        // against the cell width minus 8 points of padding. A single word wider than the cell
        // stays unbroken on its own line.
        List<string> Lines(string value, float cellWidth)
        {
            string bare = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(value ?? "", "<[^>]+>", " ")).Replace("\r", "");
            var list = new List<string>();
            foreach (string block in bare.Split('\n'))
            {
                string current = "";
                foreach (string word in block.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string test = current.Length == 0 ? word : current + " " + word;
                    if (font.MeasureText(test) > cellWidth - 8 && current.Length > 0)
                    { list.Add(current); current = word; } else current = test;
                }
                if (current.Length > 0) list.Add(current);
                // An empty paragraph still yields a blank line, so line breaks in the source
                // survive.
                if (block.Length == 0) list.Add("");
            }
            // Input that produces no lines returns one empty line, so callers never get an empty
            // list.
            return list.Count > 0 ? list : [""];
        }
    }
}
