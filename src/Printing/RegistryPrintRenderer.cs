/*
 * Shared renderer of the registry record sheets: RegistryPrintData (title, subtitle, company,
 * logo and sections of titled blocks of labelled fields, with optional images and reference
 * categories) becomes a PDF drawn with SkiaSharp or a Word document written as Office Open XML.
 * Both follow the print options: page orientation, colour style, date/time, company name, page
 * numbers and the reference layout. Blank fields are left out; HTML values keep their formatting
 * (RichPrint in the PDF, WordRichText in Word).
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using Syrilio.Common;
using SkiaSharp;

namespace Syrilio.Printing;

/// <summary>
/// Pdf and Docx each turn the same options and data into the bytes of a whole file, and
/// WordRichText turns one HTML value into Word runs. Pdf lays pages out itself through local
/// functions that share the current canvas and y position. Docx builds WordprocessingML text and
/// packs it into a zip.
/// </summary>
public static class RegistryPrintRenderer
{
    /// <summary>A4 in PDF points; landscape swaps the two.</summary>
    private const float PageWidth = 595, PageHeight = 842, Margin = 36;

    /// <summary>
    /// Colours of one print style: header band and its text, accent rule, body and muted text,
    /// section heading, panel fill, alternate row fill and borders.
    /// </summary>
    private sealed record Palette(SKColor Primary, SKColor Accent, SKColor Body, SKColor Muted, SKColor Heading,
        SKColor Panel, SKColor Alternate, SKColor Border, SKColor HeaderBand, SKColor HeaderText);

    /// <summary>The same four styles as the other record prints; an unknown style is executive.</summary>
    private static Palette PaletteOf(string style) => style switch
    {
        "midnight" => new(new(7, 22, 44), new(39, 196, 232), new(23, 37, 56), new(83, 105, 128), new(225, 247, 251),
            new(244, 249, 251), new(235, 244, 248), new(190, 216, 225), new(7, 22, 44), SKColors.White),
        "aurora" => new(new(85, 35, 94), new(240, 90, 103), new(52, 38, 56), new(124, 96, 118), new(250, 233, 240),
            new(252, 247, 250), new(247, 237, 244), new(226, 204, 218), new(85, 35, 94), SKColors.White),
        "candido" => new(new(24, 49, 83), new(31, 111, 214), new(33, 41, 54), new(91, 103, 119), new(234, 243, 255),
            new(247, 249, 252), new(241, 246, 252), new(211, 220, 232), SKColors.White, new(24, 49, 83)),
        _ => new(new(24, 49, 83), new(31, 111, 214), new(33, 41, 54), new(91, 103, 119), new(234, 243, 255),
            new(247, 249, 252), new(241, 246, 252), new(211, 220, 232), new(24, 49, 83), SKColors.White),
    };

    /// <summary>Sections with neither blocks nor reference categories print nothing.</summary>
    private static bool Printable(RegistryPrintSection section) =>
        section.Blocks.Count > 0 || section.ReferenceCategories is { Count: > 0 };

    /// <summary>
    /// The footer text is the company name when company printing is on and the name is not blank,
    /// otherwise "Syrilio". When date/time is on, the current local time is appended after a
    /// middle-dot separator, for example "Acme  ·  " followed by the formatted time.
    /// </summary>
    private static string Footer(RecordPrintOptions options, RegistryPrintData data)
    {
        var footer = options.IncludeCompany && !string.IsNullOrWhiteSpace(data.CompanyName) ? data.CompanyName! : "Syrilio";
        if (options.IncludeDateTime) footer += "  ·  " + DateTime.Now.ToItalianDateTime();
        return footer;
    }

    // ---- PDF -------------------------------------------------------------------

    public static byte[] Pdf(RecordPrintOptions options, RegistryPrintData data)
    {
        // All later reads in this method use the normalised options, not the options passed in.
        options = options.Normalize();
        var palette = PaletteOf(options.Style);
        // Only the exact string "landscape" turns the page; any other orientation value prints
        // portrait.
        bool landscape = options.Orientation == "landscape";
        // Portrait content is 595 − 72 = 523 points wide and ends at y 842 − 42 = 800; landscape
        // content is 842 − 72 = 770 wide and ends at 595 − 42 = 553.
        float pageWidth = landscape ? PageHeight : PageWidth, pageHeight = landscape ? PageWidth : PageHeight;
        float contentWidth = pageWidth - 2 * Margin, bottom = pageHeight - 42;
        using var stream = new MemoryStream();
        using var document = SKDocument.CreatePdf(stream);
        using var body = new SKPaint { Color = palette.Body, IsAntialias = true };
        using var muted = new SKPaint { Color = palette.Muted, IsAntialias = true };
        using var heading = new SKPaint { Color = palette.Primary, IsAntialias = true };
        using var accent = new SKPaint { Color = palette.Accent, IsAntialias = true };
        using var panel = new SKPaint { Color = palette.Panel, IsAntialias = true };
        using var whiteFill = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var headerBand = new SKPaint { Color = palette.HeaderBand, IsAntialias = true };
        using var headerText = new SKPaint { Color = palette.HeaderText, IsAntialias = true };
        using var headerRule = new SKPaint { Color = palette.Accent, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .8f };
        using var border = new SKPaint { Color = palette.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
        using var bodyFont = new SKFont(PrintFonts.Regular, 8);
        using var mutedFont = new SKFont(PrintFonts.Regular, 7);
        using var headingFont = new SKFont(PrintFonts.Bold, 9);
        using var labelFont = new SKFont(PrintFonts.Bold, 7);
        using var subtitleFont = new SKFont(PrintFonts.Bold, 8);
        using var richFonts = new RichFonts();
        // An undecodable logo gives null from Decode, so the header is laid out and drawn without
        // a logo.
        using var logo = data.Logo is { Length: > 0 } ? SKBitmap.Decode(data.Logo) : null;
        float headerWidth = contentWidth + 18;
        // The logo is scaled to fit an 84 × 27 point box. A 200 × 50 logo takes min(0.42, 0.54) =
        // 0.42 and is 84 wide; a 100 × 100 logo takes 0.27 and is 27 wide.
        var header = PrintHeader.Layout(data.Title, options.IncludeCompany ? data.CompanyName : null, headerWidth,
            logo is null ? 0 : logo.Width * MathF.Min(84f / logo.Width, 27f / logo.Height));
        // Body text starts 11 points below the header band, which itself starts 8 points from the
        // top edge.
        float contentTop = 8 + header.Height + 11;
        var footer = Footer(options, data);

        // Shared state of the local functions below: the page being drawn (null until the first
        // Begin), the next free y on it, the page count for the footer, and the title of the
        // section in progress.
        SKCanvas? canvas = null;
        float y = 0;
        int page = 0;
        string? sectionTitle = null;

        // Begin closes the open page, opens a new one, and draws the header, footer and page
        // number. It then resets y to contentTop and, when a section is in progress, repeats its
        // title.
        void Begin()
        {
            // EndPage only runs when a page is open, so the first call just begins page one.
            if (canvas is not null) document.EndPage();
            canvas = document.BeginPage(pageWidth, pageHeight);
            page++;
            canvas.DrawRoundRect(new SKRect(10, 8, pageWidth - 10, 8 + header.Height), 2, 2, headerBand);
            // A white band would not stand out from the page, so it gets an accent rule.
            if (palette.HeaderBand == SKColors.White)
                canvas.DrawLine(10, 8 + header.Height, pageWidth - 10, 8 + header.Height, headerRule);
            // The header starts at x 27 and is contentWidth + 18 wide, so it ends 27 points from
            // the right edge (27 + 523 + 18 = 568 = 595 − 27 in portrait).
            header.Draw(canvas, 27, 8, headerWidth, logo, headerText, whiteFill);
            float footerY = pageHeight - 23;
            canvas.DrawLine(Margin, footerY - 8, pageWidth - Margin, footerY - 8, accent);
            canvas.DrawText(footer, Margin, footerY, SKTextAlign.Left, mutedFont, muted);
            if (options.IncludePageNumbers)
                canvas.DrawText($"Pagina {page}", pageWidth - Margin, footerY, SKTextAlign.Right, mutedFont, muted);
            y = contentTop;
            // A section that runs onto a new page repeats its title there.
            if (sectionTitle is not null) SectionTitle();
        }
        // Every drawing step asks for its height here first; a new page starts when none is open
        // yet or when the height would pass bottom.
        void Need(float needed) { if (canvas is null || y + needed > bottom) Begin(); }
        // A section title always advances y by 7 + 24 = 31 points. contentTop + 31 is therefore
        // the first free y on a page that repeats a title, which is what the image cap and
        // ReferencePrint rely on.
        void SectionTitle()
        {
            y += 7;
            canvas!.DrawText(sectionTitle!.ToUpperInvariant(), Margin, y + 12, SKTextAlign.Left, headingFont, heading);
            canvas.DrawLine(Margin, y + 17, pageWidth - Margin, y + 17, border);
            y += 24;
        }
        // Image draws one picture at the left margin, first taking its height with Need. Bytes
        // that do not decode, or that decode to an empty bitmap, are skipped without drawing
        // anything.
        void Image(byte[] bytes, bool fullWidth)
        {
            using var bitmap = SKBitmap.Decode(bytes);
            if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return;
            // Full-width images fill the content width, others fit a 160-point box; both are
            // capped to the height of an empty page below its repeated section title.
            float width = fullWidth ? contentWidth : Math.Min(160, bitmap.Width);
            // Height keeps the aspect ratio. An 800 × 600 image that is not full width becomes 160
            // × 120.
            float height = bitmap.Height * width / bitmap.Width;
            float maximum = fullWidth ? bottom - contentTop - 31 - 8 : 160;
            // Shrinking both sides by maximum / height keeps the proportions while fitting the
            // cap.
            if (height > maximum) { width *= maximum / height; height = maximum; }
            Need(height + 6);
            canvas!.DrawBitmap(bitmap, new SKRect(Margin, y, Margin + width, y + height));
            y += height + 6;
        }
        // Rich prints a bold label, then the HTML laid out by RichPrint inside a 4-point inset on
        // each side, then the images found in the HTML at full width. The first Need covers the
        // label and the first line, so the label never ends a page alone; later lines each take
        // their own Need and may run onto new pages.
        void Rich(string label, string html)
        {
            var lines = RichPrint.Layout(html, contentWidth - 8, richFonts);
            Need(12 + (lines.Count > 0 ? lines[0].Height : 0));
            canvas!.DrawText(label + ":", Margin + 4, y + 9, SKTextAlign.Left, labelFont, heading);
            y += 12;
            foreach (var line in lines)
            {
                Need(line.Height);
                line.Draw(canvas!, Margin + 4, y);
                y += line.Height;
            }
            y += 4;
            foreach (var image in PrintText.Images(html)) Image(image.Bytes, true);
        }
        // Row prints up to `columns` fields side by side in rounded panels of equal height. A row
        // too tall for one page falls back to a single column that flows across pages. The caller
        // must pass at least one field, since Max is taken over the field heights.
        void Row(IReadOnlyList<RegistryPrintField> fields, int columns)
        {
            // Each field of the row takes one column: label above its wrapped value.
            float gap = 8, cellWidth = (contentWidth - gap * (columns - 1)) / columns;
            var values = fields.Select(f => ReferencePrint.Wrap(PrintText.Plain(f.Value), cellWidth - 8, bodyFont)).ToArray();
            var labels = fields.Select(f => ReferencePrint.Wrap(f.Label, cellWidth - 8, labelFont)).ToArray();
            float height = 6 + fields.Select((_, i) => labels[i].Count * 9 + values[i].Count * 10).Max() + 4;
            // A row taller than an empty page flows line by line, without panels, one field after
            // the other across the full width.
            if (height + 3 > bottom - contentTop - 40)
            {
                foreach (var field in fields)
                {
                    // 22 points covers the label (12) plus one value line (10), keeping a label
                    // with the start of its value.
                    Need(22);
                    canvas!.DrawText(field.Label + ":", Margin + 4, y + 9, SKTextAlign.Left, labelFont, heading);
                    y += 12;
                    foreach (var line in ReferencePrint.Wrap(PrintText.Plain(field.Value), contentWidth - 8, bodyFont))
                    {
                        Need(10);
                        canvas!.DrawText(line, Margin + 4, y + 8, SKTextAlign.Left, bodyFont, body);
                        y += 10;
                    }
                    y += 4;
                }
                return;
            }
            // The whole row is kept on one page; 3 points separate it from the next row.
            Need(height + 3);
            for (int i = 0; i < fields.Count; i++)
            {
                float x = Margin + i * (cellWidth + gap);
                canvas!.DrawRoundRect(new SKRect(x, y, x + cellWidth, y + height), 3, 3, panel);
                // The first label baseline sits 11 points below the panel top, and labels and
                // values then stack at their line heights.
                float textY = y + 11;
                foreach (var line in labels[i]) { canvas.DrawText(line, x + 6, textY, SKTextAlign.Left, labelFont, heading); textY += 9; }
                foreach (var line in values[i]) { canvas.DrawText(line, x + 6, textY, SKTextAlign.Left, bodyFont, body); textY += 10; }
            }
            y += height + 3;
        }
        // Fields groups the non-blank fields into rows of `columns` cells, in order. A pending row
        // is flushed before any field that must stand alone, so the order on paper matches the
        // list.
        void Fields(IReadOnlyList<RegistryPrintField> fields, int columns)
        {
            var row = new List<RegistryPrintField>();
            // Flush prints the pending fields, if any, and starts an empty row.
            void Flush() { if (row.Count > 0) Row(row, columns); row = []; }
            foreach (var field in fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)))
            {
                // HTML values always print full width through Rich, never in a panel.
                if (PrintText.IsHtml(field.Value)) { Flush(); Rich(field.Label, field.Value); continue; }
                // A wide field is a row of one column spanning the content width.
                if (field.Wide) { Flush(); Row([field], 1); continue; }
                // NewRow only closes the pending row; the field then starts the next one.
                if (field.NewRow) Flush();
                row.Add(field);
                if (row.Count == columns) Flush();
            }
            Flush();
        }

        // The first page is opened before anything is drawn, so canvas is set from here on.
        Begin();
        // The subtitle appears only once, below the header of the first page.
        if (!string.IsNullOrWhiteSpace(data.Subtitle))
        {
            canvas!.DrawText(data.Subtitle, Margin, y + 8, SKTextAlign.Left, subtitleFont, muted);
            y += 16;
        }
        // A running counter across all reference categories of all sections, passed to
        // ReferencePrint and incremented after each one.
        int band = 0;
        foreach (var section in data.Sections.Where(Printable))
        {
            // The title is cleared first, so a page begun by the Need below does not repeat the
            // previous section's title.
            sectionTitle = null;
            // A section title is not left alone at the bottom of a page.
            Need(90);
            // From here on every Begin repeats this section's title at the top of the new page.
            sectionTitle = section.Title;
            SectionTitle();
            foreach (var block in section.Blocks)
            {
                // A forced break is skipped when the page has 40 points or less of content below
                // its top, which avoids an almost empty page.
                if (block.PageBreakBefore && y > contentTop + 40) Begin();
                if (!string.IsNullOrWhiteSpace(block.Title))
                {
                    // 40 points keeps a block title together with the start of what follows it.
                    Need(40);
                    y += 3;
                    canvas!.DrawText(block.Title, Margin + 4, y + 11, SKTextAlign.Left, headingFont, heading);
                    y += 17;
                }
                // A header photo comes before its fields; full-width images (charts, images in
                // the notes) stand alone.
                if (block.Image is { Length: > 0 } image) Image(image, block.FullWidthImage);
                // Compact blocks print three fields per row, others two.
                Fields(block.Fields, block.Compact ? 3 : 2);
            }
            foreach (var category in section.ReferenceCategories ?? [])
                y = ReferencePrint.Pdf(ReferencePrint.Build(category, options), () => canvas!, Begin, contentTop + 31,
                    y, Margin, contentWidth, bottom, palette.Primary, palette.Panel, palette.Heading, palette.Alternate, band++);
            y += 6;
        }
        // The last page is ended and the document closed before the stream is read; reading
        // earlier would give an incomplete PDF.
        if (canvas is not null) document.EndPage();
        document.Close();
        return stream.ToArray();
    }

    // ---- DOCX ------------------------------------------------------------------

    public static byte[] Docx(RecordPrintOptions options, RegistryPrintData data)
    {
        // As in Pdf, the normalised options drive everything below.
        options = options.Normalize();
        var palette = PaletteOf(options.Style);
        // Palette colours become the hex strings that w:color, w:fill and ReferencePrint take.
        string primary = PrintText.Hex(palette.Primary), accent = PrintText.Hex(palette.Accent),
            panel = PrintText.Hex(palette.Panel), border = PrintText.Hex(palette.Border), muted = PrintText.Hex(palette.Muted);
        bool landscape = options.Orientation == "landscape";
        // Usable width in twips (A4 less 2 cm margins), as ReferencePrint.Docx assumes.
        int available = landscape ? 15398 : 10466;
        // Each image added gets the 1-based position it takes in this list. That number names its
        // relationship (rIdImage{n}), its zip entry (media/image{n}.png) and its drawing ids.
        var images = new List<byte[]>();
        var body = new StringBuilder();

        // E encodes text for placement inside XML elements; null becomes empty.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Paragraph writes one single-run paragraph. Size is in half-points (20 is 10 points),
        // before is spacing in twips, and keepNext keeps it on the page of the following
        // paragraph.
        void Paragraph(string text, bool bold = false, int size = 20, string? color = null, bool keepNext = false, int before = 0)
        {
            body.Append("<w:p><w:pPr>").Append(keepNext ? "<w:keepNext/>" : "")
                .Append($"<w:spacing w:before=\"{before}\" w:after=\"60\"/></w:pPr><w:r><w:rPr>").Append(bold ? "<w:b/>" : "")
                .Append(color is null ? "" : $"<w:color w:val=\"{color}\"/>")
                .Append($"<w:sz w:val=\"{size}\"/></w:rPr><w:t xml:space=\"preserve\">{E(text)}</w:t></w:r></w:p>");
        }
        // Picture appends an inline picture paragraph. Every image is re-encoded as PNG, so the
        // single png content type and the .png names fit all of them. Undecodable or empty images
        // add nothing and take no number.
        void Picture(byte[] bytes, int maxTwips)
        {
            using var bitmap = SKBitmap.Decode(bytes);
            if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return;
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
            // The index is read after the Add, so the first picture is 1.
            int index = images.Count;
            // EMU: 635 per twip; a pixel counts as 0.75 points (15 twips).
            long width = Math.Min(maxTwips, bitmap.Width * 15L) * 635L;
            long height = width * bitmap.Height / bitmap.Width;
            // Word does not split a picture, so it is capped to the height between the margins.
            long maximum = (landscape ? 10466 : 15398) * 635L;
            // When the height cap applies, the width is scaled back by the same ratio so the
            // picture keeps its proportions.
            if (height > maximum) { width = maximum * bitmap.Width / bitmap.Height; height = maximum; }
            body.Append("<w:p><w:r><w:drawing><wp:inline>")
                .Append($"<wp:extent cx=\"{width}\" cy=\"{height}\"/><wp:docPr id=\"{index}\" name=\"Immagine {index}\"/>")
                .Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>")
                .Append($"<pic:nvPicPr><pic:cNvPr id=\"{index}\" name=\"image{index}.png\"/><pic:cNvPicPr/></pic:nvPicPr>")
                .Append($"<pic:blipFill><a:blip r:embed=\"rIdImage{index}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>")
                .Append($"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{width}\" cy=\"{height}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>")
                .Append("</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
        }

        // The logo is at most 1260 twips wide and comes before the title.
        if (data.Logo is { Length: > 0 }) Picture(data.Logo, 1260);
        // Title size 32 half-points is 16 points.
        Paragraph(data.Title, true, 32, primary);
        if (!string.IsNullOrWhiteSpace(data.Subtitle)) Paragraph(data.Subtitle, true, 18, muted);
        if (options.IncludeCompany && !string.IsNullOrWhiteSpace(data.CompanyName)) Paragraph(data.CompanyName, size: 18, color: muted);
        // Word has no page footer text here, so the date line goes into the body with the "Syrilio
        // - " prefix.
        if (options.IncludeDateTime) Paragraph("Syrilio - " + DateTime.Now.ToItalianDateTime(), size: 18, color: muted);
        int band = 0;
        foreach (var section in data.Sections.Where(Printable))
        {
            // Section titles keep with the next paragraph and leave 240 twips above.
            Paragraph(section.Title, true, 24, accent, true, 240);
            foreach (var block in section.Blocks)
            {
                // Unlike the PDF, a page break here is always inserted, even at the top of a page.
                if (block.PageBreakBefore) body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                if (!string.IsNullOrWhiteSpace(block.Title)) Paragraph(block.Title, true, 21, primary, true, 120);
                // Non-full-width images are capped at 2400 twips; full-width ones at the usable
                // width.
                if (block.Image is { Length: > 0 } image) Picture(image, block.FullWidthImage ? available : 2400);
                // Each non-blank field is one paragraph that opens with its bold label run
                // followed by ": ".
                foreach (var field in block.Fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)))
                {
                    body.Append("<w:p><w:pPr><w:spacing w:after=\"40\"/></w:pPr>")
                        .Append($"<w:r><w:rPr><w:b/><w:color w:val=\"{primary}\"/><w:sz w:val=\"18\"/></w:rPr><w:t xml:space=\"preserve\">{E(field.Label)}: </w:t></w:r>");
                    if (PrintText.IsHtml(field.Value))
                    {
                        // The HTML runs go into the same paragraph as the label, which is closed
                        // here. Embedded images follow as separate picture paragraphs, because a
                        // drawing paragraph cannot sit inside the open one.
                        body.Append(WordRichText(field.Value)).Append("</w:p>");
                        foreach (var embedded in PrintText.Images(field.Value)) Picture(embedded.Bytes, available);
                    }
                    else
                        body.Append("<w:r><w:rPr><w:sz w:val=\"18\"/></w:rPr><w:t xml:space=\"preserve\">")
                            .Append(string.Join("</w:t><w:br/><w:t xml:space=\"preserve\">", PrintText.Plain(field.Value).Split('\n').Select(E)))
                            .Append("</w:t></w:r></w:p>");
                }
            }
            // ReferencePrint.Docx appends its content straight to body, after the section's
            // blocks.
            foreach (var category in section.ReferenceCategories ?? [])
                ReferencePrint.Docx(body, ReferencePrint.Build(category, options), primary, panel, border, landscape, band++);
        }

        // Page sizes in twips: 11906 x 16838 is A4 portrait; margins of 720 twips (1.27 cm).
        string pageWidth = landscape ? "16838" : "11906", pageHeight = landscape ? "11906" : "16838";
        // The namespaces declared here cover the prefixes that Picture and the other body
        // fragments write. sectPr comes last in the body, as WordprocessingML requires.
        var documentXml = new StringBuilder()
            .Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
            .Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"")
            .Append(" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"")
            .Append(" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"")
            .Append(" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"")
            .Append(" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">")
            .Append("<w:body>").Append(body).Append("<w:sectPr>")
            .Append(options.IncludePageNumbers ? "<w:footerReference w:type=\"default\" r:id=\"rIdFooter\"/>" : "")
            .Append($"<w:pgSz w:w=\"{pageWidth}\" w:h=\"{pageHeight}\"{(landscape ? " w:orient=\"landscape\"" : "")}/>")
            .Append("<w:pgMar w:top=\"720\" w:right=\"720\" w:bottom=\"720\" w:left=\"720\" w:header=\"360\" w:footer=\"360\" w:gutter=\"0\"/>")
            .Append("</w:sectPr></w:body></w:document>").ToString();

        // One relationship per image, numbered from 1 in list order to match the r:embed ids
        // written by Picture.
        var relations = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (int i = 1; i <= images.Count; i++)
            relations.Append($"<Relationship Id=\"rIdImage{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image{i}.png\"/>");
        if (options.IncludePageNumbers)
            relations.Append("<Relationship Id=\"rIdFooter\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footer\" Target=\"footer1.xml\"/>");
        relations.Append("</Relationships>");

        using var stream = new MemoryStream();
        // The zip leaves the stream open, so the stream can still be read after disposing the zip
        // writes the archive's central directory.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // One png default covers every image; the footer override is listed only when the
            // footer part is written.
            Write(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + (options.IncludePageNumbers ? "<Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/>" : "")
                + "</Types>");
            Write(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");
            Write(zip, "word/document.xml", documentXml);
            Write(zip, "word/_rels/document.xml.rels", relations.ToString());
            // The footer paragraph is right-aligned and shows "Pagina " followed by a PAGE field,
            // which Word fills with the current page number.
            if (options.IncludePageNumbers)
                Write(zip, "word/footer1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<w:ftr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:p><w:pPr><w:jc w:val=\"right\"/></w:pPr>"
                    + "<w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:t xml:space=\"preserve\">Pagina </w:t></w:r>"
                    + "<w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:fldChar w:fldCharType=\"begin\"/></w:r>"
                    + "<w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:instrText xml:space=\"preserve\"> PAGE </w:instrText></w:r>"
                    + "<w:r><w:rPr><w:sz w:val=\"16\"/></w:rPr><w:fldChar w:fldCharType=\"end\"/></w:r></w:p></w:ftr>");
            // Entries are written as image1.png, image2.png and so on, matching the relationship
            // targets.
            for (int i = 0; i < images.Count; i++)
            {
                using var entry = zip.CreateEntry($"word/media/image{i + 1}.png").Open();
                entry.Write(images[i]);
            }
        }
        // Read only after the zip block has ended, so the archive is complete.
        return stream.ToArray();
    }

    /// <summary>
    /// Word runs (w:r) for an HTML value, to be placed inside a paragraph: bold, italic,
    /// underline, size, colour and background come from the HTML styles, line breaks become w:br.
    /// </summary>
    public static string WordRichText(string html)
    {
        var runs = new StringBuilder();
        foreach (var span in PrintText.Rich(html, 7))
        {
            runs.Append("<w:r><w:rPr>");
            if (span.Bold) runs.Append("<w:b/>");
            if (span.Italic) runs.Append("<w:i/>");
            if (span.Underline) runs.Append("<w:u w:val=\"single\"/>");
            // A colour goes in only when PrintText.Color returns a value for the span's colour.
            if (PrintText.Color(span.Color) is { } color) runs.Append($"<w:color w:val=\"{PrintText.Hex(color)}\"/>");
            // Font sizes are half-points, so 7 points is 14.
            runs.Append($"<w:sz w:val=\"{Math.Round(span.FontSize * 2).ToString(CultureInfo.InvariantCulture)}\"/>");
            if (PrintText.Color(span.Background) is { } background)
                runs.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{PrintText.Hex(background)}\"/>");
            runs.Append("</w:rPr>");
            // Newlines within a span become w:br between text elements of the same run.
            runs.Append(string.Join("<w:br/>", span.Text.Split('\n')
                .Select(part => $"<w:t xml:space=\"preserve\">{WebUtility.HtmlEncode(part)}</w:t>")));
            runs.Append("</w:r>");
        }
        return runs.ToString();
    }

    /// <summary>
    /// Each part is written as UTF-8 without a byte-order mark; disposing the writer closes the
    /// entry's stream.
    /// </summary>
    private static void Write(ZipArchive zip, string path, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
