using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Syrilio.Tests.Support;

/// <summary>What the pages of a SkiaSharp PDF draw, and where, in points from the top of the page.</summary>
public static class PdfPages
{
    /// <summary>A note holding one picture three times as tall as it is wide.</summary>
    public static string NoteWithTallImage()
    {
        using var bitmap = new SKBitmap(600, 1800);
        bitmap.Erase(SKColors.Gray);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return $"<p>Foto</p><img src=\"data:image/png;base64,{Convert.ToBase64String(png.ToArray())}\">";
    }

    /// <summary>The drawing operators of all pages.</summary>
    public static string Content(byte[] pdf) => string.Concat(
        Regex.Matches(Encoding.Latin1.GetString(pdf), @"<</Filter /FlateDecode\s*/Length (\d+)>> stream\n").Select(m =>
        {
            var packed = new MemoryStream(pdf, m.Index + m.Length, int.Parse(m.Groups[1].Value));
            using var reader = new StreamReader(new ZLibStream(packed, CompressionMode.Decompress), Encoding.Latin1);
            return reader.ReadToEnd();
        }));

    public static float[] ImageBottoms(byte[] pdf) => Numbers(pdf, @"(\S+) cm\n(?:[^\n]* (?:rg|gs)\n)*/X\d+ Do");

    public static float[] TextBaselines(byte[] pdf) => Numbers(pdf, @"(\S+) Tm\n");

    static float[] Numbers(byte[] pdf, string pattern) =>
        [.. Regex.Matches(Content(pdf), pattern).Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))];
}
