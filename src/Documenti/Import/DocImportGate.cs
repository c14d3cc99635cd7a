/*
 * Outcome of the gate checked before a document import.
 */
namespace Syrilio.Documenti.Import;

public enum DocImportGate
{
    Ok,
    Forbidden,
    FolderNotFound,
}
