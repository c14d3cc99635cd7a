/*
 * Pairs raw file bytes with a file name; both are declared non-nullable.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocFileBlob(byte[] Bytes, string FileName);
