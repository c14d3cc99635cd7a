using SkiaSharp;

namespace Syrilio.Common;

/// <summary>
/// Square thumbnail crop for photo blobs, used by the avatar thumbnail endpoints: the largest centered
/// square (shortest side), resized to at most 128×128 and re-encoded.
/// </summary>
public static class ImageThumbnail
{
    /// <summary>Canonical avatar thumbnail edge, in pixels.</summary>
    public const int AvatarSize = 128;

    /// <summary>Decodes <paramref name="source"/> and returns a center-cropped square PNG of at most
    /// <paramref name="size"/>×<paramref name="size"/>, or null when the image can't be decoded.</summary>
    public static byte[]? Square(byte[] source, int size = AvatarSize)
    {
        // Empty input or a non-positive size returns null without decoding.
        if (source is null || source.Length == 0 || size <= 0) return null;
        try
        {
            using var decoded = SKBitmap.Decode(source);
            if (decoded is null || decoded.Width == 0 || decoded.Height == 0) return null;
            // The output never exceeds the short side, so small images are not enlarged.
            int outSize = Math.Min(size, Math.Min(decoded.Width, decoded.Height));
            int squareSide = Math.Min(decoded.Width, decoded.Height);
            // The square is centered on the longer axis. For example, 300×200 gives side 200 at
            // (50,0), then 128×128.
            var crop = SKRectI.Create((decoded.Width - squareSide) / 2, (decoded.Height - squareSide) / 2, squareSide, squareSide);
            using var subset = new SKBitmap(squareSide, squareSide);
            // A failure at any step returns null, like an undecodable image. Exceptions are also
            // mapped to null below.
            if (!decoded.ExtractSubset(subset, crop)) return null;
            using var resized = subset.Resize(new SKImageInfo(outSize, outSize), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (resized is null) return null;
            using var frame = SKImage.FromBitmap(resized);
            using SKData? encoded = frame.Encode(SKEncodedImageFormat.Png, 90);
            return encoded?.ToArray();
        }
        catch (Exception) { return null; }
    }
}
