/*
 * A file to import: its name and raw content bytes.
 */
namespace Syrilio.Documenti.Import;

public sealed record DocImportFile(string FileName, byte[] Bytes);
