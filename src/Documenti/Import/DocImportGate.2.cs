/*
 * Outcome of a gate before document import: Ok, Forbidden or FolderNotFound, with Ok as zero.
 */
#nullable enable

namespace Syrilio.Documenti.Import;

public enum DocImportGate { Ok, Forbidden, FolderNotFound }
