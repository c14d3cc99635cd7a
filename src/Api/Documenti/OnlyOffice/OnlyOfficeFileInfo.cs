namespace Syrilio.Documenti.OnlyOffice;

/// <summary>
/// A stored file resolved for the OnlyOffice editor: file id, extension, the title shown in the
/// editor (Fonte), whether the stored blob is compressed (Checkout position) and the cache key
/// from which the document key is built (it changes whenever the file or its size changes).
/// </summary>
public sealed record OnlyOfficeFileInfo(int FileId, string Extension, string Fonte, bool Checkout, string CacheKey);

/// <summary>Bytes of a stored file (already decompressed) with the name it is served under.</summary>
public sealed record OnlyOfficeFileBytes(byte[] Bytes, string FileName, bool IsCompressed);
