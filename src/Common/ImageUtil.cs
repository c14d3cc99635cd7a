namespace Syrilio.Common;

/// <summary>Content type of stored image bytes, read from the file signature.</summary>
public static class ImageUtil
{
    /// <summary>image/png, image/jpeg, image/gif, image/bmp or image/webp by signature; anything else is application/octet-stream.</summary>
    public static string Sniff(byte[] data)
    {
        ReadOnlySpan<byte> b = data;
        if (b.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return "image/png";
        if (b.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (b.StartsWith("GIF8"u8)) return "image/gif";
        if (b.StartsWith("BM"u8)) return "image/bmp";
        if (b.Length >= 12 && b.StartsWith("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
        return "application/octet-stream";
    }
}
