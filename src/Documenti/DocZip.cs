using System.IO.Compression;

namespace Syrilio.Documenti;

/// <summary>
/// Compressione zip del contenuto dei documenti. In lettura, se i bytes non
/// sono uno zip valido, vengono restituiti cosi' come sono.
/// </summary>
public static class DocZip
{
    /// <summary>Avvolge i bytes in uno zip con entry {id}{ext}.</summary>
    public static byte[] Zip(byte[] content, int id, string? ext)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms alive, and disposing the archive first writes the central directory
        // that ToArray needs.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Ext is appended as given: id 42 with ".docx" gives "42.docx", and with "docx" gives
            // "42docx".
            var entry = zip.CreateEntry($"{id}{ext ?? string.Empty}", CompressionLevel.Optimal);
            using var es = entry.Open();
            es.Write(content, 0, content.Length);
        }
        return ms.ToArray();
    }

    /// <summary>Primo entry dello zip, o i bytes invariati se non e' uno zip.</summary>
    public static byte[] Unzip(byte[] blob)
    {
        try
        {
            using var ms = new MemoryStream(blob);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            if (zip.Entries.Count == 0) return blob;
            // Only the first entry is read, and any others are ignored.
            using var es = zip.Entries[0].Open();
            using var outMs = new MemoryStream();
            es.CopyTo(outMs);
            return outMs.ToArray();
        }
        catch (InvalidDataException)
        {
            return blob;
        }
    }
}
