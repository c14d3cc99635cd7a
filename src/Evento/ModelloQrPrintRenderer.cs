/*
 * Builds a printable sheet of QR cards from a QrPrintDoc in two formats. Pdf draws pages directly
 * with SkiaSharp. It moves a vertical cursor y down the page and calls its local Begin to open a
 * new page, with the header redrawn, whenever the next block or row of cards would cross the
 * bottom margin. Docx first builds the WordprocessingML body in a StringBuilder while collecting
 * image bytes in a list. The 1-based position of each image in that list becomes its part name and
 * relationship id, so the numbering in Picture and in the zip loop must stay aligned.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using SkiaSharp;
using Syrilio.Printing;

namespace Syrilio.Evento;

/// <summary>
/// The QR sheet of the event templates (<see cref="ModelloQrPrintService"/>): title, company name and
/// logo on top, then one block per class with a card per template (QR image, description, link).
/// Both formats are A4 portrait.
/// </summary>
public static class ModelloQrPrintRenderer
{
    /// <summary>
    /// Sizes in points: A4 portrait page, a 36-point margin, the drawn QR side, and CardH as the
    /// vertical step between rows of cards. Docx also reuses Qr as the picture size in points.
    /// </summary>
    private const float PageW = 595, PageH = 842, Margin = 36, Qr = 110, CardH = 160;
    private const int Columns = 3;

    /// <summary>PDF drawn with SkiaSharp: three cards a row, a class heading before each block.</summary>
    public static byte[] Pdf(QrPrintDoc doc)
    {
        using var stream = new MemoryStream();
        using var pdf = SKDocument.CreatePdf(stream);
        using var title = new SKFont(PrintFonts.Bold, 14);
        using var heading = new SKFont(PrintFonts.Bold, 11);
        using var font = new SKFont(PrintFonts.Regular, 8);
        using var small = new SKFont(PrintFonts.Regular, 6);
        using var ink = new SKPaint { Color = new SKColor(31, 41, 55), IsAntialias = true };
        using var muted = new SKPaint { Color = new SKColor(92, 103, 118), IsAntialias = true };
        using var line = new SKPaint { Color = new SKColor(200, 206, 214), Style = SKPaintStyle.Stroke, StrokeWidth = .6f };
        // The logo is decoded once and drawn on every page. It is null when the bytes are absent
        // or empty, and the null checks below also cover bytes that do not decode.
        using var logo = doc.Logo is { Length: > 0 } ? SKBitmap.Decode(doc.Logo) : null;
        // Card width in points, e.g. (595 − 2·36) / 3 ≈ 174.3.
        float cardW = (PageW - 2 * Margin) / Columns;
        SKCanvas? canvas = null;
        float y = 0;

        // Closes the current page, if there is one, and opens the next. It resets y to the top
        // margin and leaves it 44 points lower, below the title and the company name.
        void Begin()
        {
            if (canvas is not null) pdf.EndPage();
            canvas = pdf.BeginPage(PageW, PageH);
            y = Margin;
            if (logo is not null)
            {
                // Fits the logo in a 90×30 box, keeping its aspect ratio and aligning it to the
                // right margin. A 300×50 logo scales by min(0.3, 0.6) = 0.3 to 90×15, and a 45×10
                // logo is enlarged by 2 to 90×20.
                float scale = Math.Min(90f / logo.Width, 30f / logo.Height);
                canvas.DrawBitmap(logo, new SKRect(PageW - Margin - logo.Width * scale, y, PageW - Margin, y + logo.Height * scale));
            }
            canvas.DrawText(doc.Title, Margin, y + 14, SKTextAlign.Left, title, ink);
            if (!string.IsNullOrWhiteSpace(doc.CompanyName))
                canvas.DrawText(doc.CompanyName, Margin, y + 28, SKTextAlign.Left, font, muted);
            y += 44;
        }

        Begin();
        foreach (var group in doc.Groups)
        {
            // The class heading takes 22 points and must be followed by at least one full row of
            // cards. Otherwise the heading moves to a new page instead of sitting alone at the
            // bottom.
            if (y + 20 + CardH > PageH - Margin) Begin();
            canvas!.DrawText(group.ClassName, Margin, y + 12, SKTextAlign.Left, heading, ink);
            canvas.DrawLine(Margin, y + 16, PageW - Margin, y + 16, line);
            y += 22;
            for (int i = 0; i < group.Entries.Count; i++)
            {
                int col = i % Columns;
                // y stays at the top of the current row and advances only when the next row
                // starts. The last row is passed after the loop.
                if (col == 0 && i > 0) y += CardH;
                // The page check is made once per row, so rows are never split. The class heading
                // is not repeated on the following page.
                if (col == 0 && y + CardH > PageH - Margin) Begin();
                var e = group.Entries[i];
                float x = Margin + col * cardW;
                canvas!.DrawRect(new SKRect(x + 4, y, x + cardW - 4, y + CardH - 6), line);
                // Each QR is decoded for its card and disposed right after drawing. A card with
                // missing or undecodable QR bytes gets only its frame and texts.
                using (var img = e.Qr is { Length: > 0 } ? SKBitmap.Decode(e.Qr) : null)
                    if (img is not null)
                        canvas.DrawBitmap(img, new SKRect(x + (cardW - Qr) / 2, y + 6, x + (cardW + Qr) / 2, y + 6 + Qr));
                // Both texts are centred under the QR and trimmed by Fit to cardW − 14, leaving 7
                // points on each side.
                canvas.DrawText(Fit(e.Descr, font, cardW - 14), x + cardW / 2, y + Qr + 20, SKTextAlign.Center, font, ink);
                canvas.DrawText(Fit(e.Link, small, cardW - 14), x + cardW / 2, y + Qr + 32, SKTextAlign.Center, small, muted);
            }
            // Moves below the last row, whether full or partial. A class with no entries adds only
            // its heading.
            if (group.Entries.Count > 0) y += CardH;
        }
        // Begin has run at least once, so there is always an open page to end.
        pdf.EndPage();
        pdf.Close();
        return stream.ToArray();
    }

    /// <summary>
    /// DOCX written as a bare WordprocessingML package: per class a heading and a three-column table
    /// whose cells hold the QR picture, the description and the link.
    /// </summary>
    public static byte[] Docx(QrPrintDoc doc)
    {
        // Image n (1-based) of this list becomes word/media/image{n}.png with relationship id
        // rImg{n}, which Picture(n, …) references.
        var media = new List<byte[]>();
        var body = new StringBuilder();
        Paragraph(body, doc.Title, true, 32);
        if (!string.IsNullOrWhiteSpace(doc.CompanyName)) Paragraph(body, doc.CompanyName, false, 20);
        // The logo is embedded only when its pixel size can be read, and it is scaled into the
        // same 90×30 box as in the PDF.
        if (doc.Logo is { Length: > 0 } && Size(doc.Logo) is { } logoSize)
        {
            media.Add(doc.Logo);
            double scale = Math.Min(90.0 / logoSize.W, 30.0 / logoSize.H);
            body.Append("<w:p>").Append(Picture(media.Count, logoSize.W * scale, logoSize.H * scale)).Append("</w:p>");
        }
        foreach (var group in doc.Groups)
        {
            Paragraph(body, group.ClassName, true, 24);
            body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"pct\"/><w:tblBorders>")
                .Append("<w:insideH w:val=\"single\" w:sz=\"4\"/><w:insideV w:val=\"single\" w:sz=\"4\"/>")
                .Append("<w:top w:val=\"single\" w:sz=\"4\"/><w:bottom w:val=\"single\" w:sz=\"4\"/>")
                .Append("<w:left w:val=\"single\" w:sz=\"4\"/><w:right w:val=\"single\" w:sz=\"4\"/></w:tblBorders></w:tblPr>");
            // Writes one table row per three entries. Missing cells in the last row get an empty
            // paragraph, so every cell still holds a paragraph.
            for (int i = 0; i < group.Entries.Count; i += Columns)
            {
                body.Append("<w:tr>");
                for (int c = 0; c < Columns; c++)
                {
                    // Widths are in fiftieths of a percent: the table is 5000 (100%) and each cell
                    // is 1666, about one third.
                    body.Append("<w:tc><w:tcPr><w:tcW w:w=\"1666\" w:type=\"pct\"/></w:tcPr>");
                    if (i + c < group.Entries.Count)
                    {
                        var e = group.Entries[i + c];
                        // A QR is added to media only when it decodes, so no image part or
                        // relationship exists for unreadable bytes.
                        if (e.Qr is { Length: > 0 } && Size(e.Qr) is not null)
                        {
                            media.Add(e.Qr);
                            // Places a 110×110-point picture, which Picture turns into 1,397,000
                            // EMU on each side.
                            body.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr>").Append(Picture(media.Count, Qr, Qr)).Append("</w:p>");
                        }
                        Paragraph(body, e.Descr, true, 18, center: true);
                        Paragraph(body, e.Link, false, 12, center: true);
                    }
                    else body.Append("<w:p/>");
                    body.Append("</w:tc>");
                }
                body.Append("</w:tr>");
            }
            body.Append("</w:tbl>");
        }

        // leaveOpen is true so the stream can still be read after the archive is disposed. The
        // archive finishes writing when it is disposed, so ToArray must come after the using
        // block.
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            Write(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "</Types>");
            Write(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");
            var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            // Uses the same 1-based numbering as media.Count when Picture was called.
            for (int i = 1; i <= media.Count; i++)
            {
                rels.Append($"<Relationship Id=\"rImg{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image{i}.png\"/>");
                using var entry = zip.CreateEntry($"word/media/image{i}.png").Open();
                entry.Write(media[i - 1]);
            }
            Write(zip, "word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
            // The A4 page size and 1134-twip margins (2 cm) are given in twentieths of a point.
            Write(zip, "word/document.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\""
                + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\""
                + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\""
                + " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\""
                + " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                + $"<w:body>{body}<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\"/></w:sectPr></w:body>"
                + "</w:document>");
        }
        return stream.ToArray();
    }

    /// <summary>Shortens the text with an ellipsis until it fits the width.</summary>
    private static string Fit(string? text, SKFont font, float width)
    {
        // Null becomes empty. Text that fits is returned whole. Otherwise characters are dropped
        // from the end until the text plus "…" fits, and if even "…" alone is too wide only "…" is
        // returned.
        var s = text ?? "";
        if (font.MeasureText(s) <= width) return s;
        while (s.Length > 0 && font.MeasureText(s + "…") > width) s = s[..^1];
        return s + "…";
    }

    /// <summary>Pixel size of an image, null when the bytes do not decode.</summary>
    private static (int W, int H)? Size(byte[] bytes)
    {
        // Reads only the header through a codec, without decoding the pixels. A null codec means
        // the bytes are not a recognised image.
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        return codec is null ? null : (codec.Info.Width, codec.Info.Height);
    }

    /// <summary>Inline picture of the n-th media part, sized in points (12700 EMU a point).</summary>
    private static string Picture(int n, double wPt, double hPt)
    {
        // Converts points to EMU, e.g. 90 pt → 1,143,000. n also serves as the drawing id, which
        // keeps ids distinct for each picture.
        long cx = (long)(wPt * 12700), cy = (long)(hPt * 12700);
        return "<w:r><w:drawing><wp:inline>"
            + $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{n}\" name=\"Immagine {n}\"/>"
            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>"
            + $"<pic:nvPicPr><pic:cNvPr id=\"{n}\" name=\"image{n}.png\"/><pic:cNvPicPr/></pic:nvPicPr>"
            + $"<pic:blipFill><a:blip r:embed=\"rImg{n}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
            + $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>"
            + "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>";
    }

    /// <summary>
    /// The text is HTML-encoded so that &lt;, &amp; and quotes cannot break the XML. w:sz is in
    /// half-points, so 32 gives a 16-point title.
    /// </summary>
    private static void Paragraph(StringBuilder b, string? text, bool bold, int size, bool center = false)
        => b.Append("<w:p>").Append(center ? "<w:pPr><w:jc w:val=\"center\"/></w:pPr>" : "")
            .Append("<w:r><w:rPr>").Append(bold ? "<w:b/>" : "")
            .Append($"<w:sz w:val=\"{size}\"/></w:rPr><w:t xml:space=\"preserve\">{WebUtility.HtmlEncode(text ?? "")}</w:t></w:r></w:p>");

    private static void Write(ZipArchive zip, string path, string content)
    {
        // UTF8Encoding(false) writes the parts without a byte-order mark.
        using var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
        w.Write(content);
    }
}
