/*
 * Lays out and draws a page header band: the title is wrapped and right-aligned, and the left side
 * holds either a scaled logo or wrapped company text. Layout measures once and stores the lines,
 * widths and band height, and Draw centers everything on that stored Height, so the logo choice
 * given to Layout should match the bitmap passed to Draw.
 */
using SkiaSharp;

namespace Syrilio.Printing;

internal sealed record PrintHeader(
    IReadOnlyList<string> TitleLines,
    IReadOnlyList<string> CompanyLines,
    float TitleWidth,
    float CompanyWidth,
    float Height)
{
    internal static PrintHeader Layout(string title, string company, float width, float logoWidth)
    {
        using var bold = new SKFont(PrintFonts.Bold, 10);
        using var small = new SKFont(PrintFonts.Bold, 8);
        // Reserves 9 points of inset on each side, matching the 9-point offsets used in Draw.
        var available = width - 18;
        var companyWidth = logoWidth <= 0 && !string.IsNullOrWhiteSpace(company)
            ? Math.Min(small.MeasureText(company), available * .35f) : 0;
        var logoSpace = logoWidth > 0 ? logoWidth + 5 : companyWidth;
        // For example, width 300 and logoWidth 84 give available 282, logoSpace 89 and titleWidth
        // 282 - 101 = 181.
        var titleWidth = available - (logoSpace > 0 ? logoSpace + 12 : 0);
        var titleLines = ReferencePrint.Wrap(title, titleWidth, bold);
        var companyLines = companyWidth <= 0
            ? Array.Empty<string>()
            : ReferencePrint.Wrap(company, companyWidth, small);
        // Height is never below 38; three title lines give 3 * 12 + 12 = 48.
        return new PrintHeader(titleLines, companyLines, titleWidth, companyWidth,
            Math.Max(38, Math.Max(titleLines.Count * 12, companyLines.Count * 10) + 12));
    }

    internal void Draw(SKCanvas canvas, float left, float top, float width,
        SKBitmap? logo, SKPaint ink, SKPaint white)
    {
        using var bold = new SKFont(PrintFonts.Bold, 10);
        using var small = new SKFont(PrintFonts.Bold, 8);
        var titleY = top + (Height - TitleLines.Count * 12) / 2 + 10;
        for (var index = 0; index < TitleLines.Count; index++)
            canvas.DrawText(TitleLines[index], left + width - 9, titleY + index * 12,
                SKTextAlign.Right, bold, ink);

        if (logo is not null)
        {
            // Fits the logo inside 84 by 27 points while keeping its aspect ratio, then centers it
            // in a 30-point-high white box.
            var scale = Math.Min(84f / logo.Width, 27f / logo.Height);
            var logoWidth = logo.Width * scale;
            var logoHeight = logo.Height * scale;
            var boxTop = top + (Height - 30) / 2;
            canvas.DrawRoundRect(new SKRect(left + 4, boxTop, left + logoWidth + 14, boxTop + 30), 2, 2, white);
            canvas.DrawBitmap(logo, new SKRect(left + 9, boxTop + (30 - logoHeight) / 2,
                left + 9 + logoWidth, boxTop + (30 + logoHeight) / 2));
            return;
        }

        // Reuses titleY as the baseline for the vertically centered company lines.
        titleY = top + (Height - CompanyLines.Count * 10) / 2 + 8;
        for (var index = 0; index < CompanyLines.Count; index++)
            canvas.DrawText(CompanyLines[index], left + 9, titleY + index * 10,
                SKTextAlign.Left, small, ink);
    }
}
