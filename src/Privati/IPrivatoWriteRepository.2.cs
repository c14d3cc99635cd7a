/*
 * Write-side contract for privati records: type flags, creation, editing, link checks before a
 * cascading delete, and saving a list of type ids guarded by a version string.
 */
#nullable enable

namespace Syrilio.Privati;

public interface IPrivatoWriteRepository
{
    PrivatoTipoFlags LoadTipoFlags(int idTipo);
    int Create(PrivatoForm form, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, PrivatoForm form, string noteHtml, string noteTxt,
               IDictionary<string, object?> prior);
    bool HasLinks(int id);
    bool HasHiddenLinks(int id);
    int DeleteCascade(int id);

    /// <summary>
    /// expectedVersion defaults to null; a caller can pass back a value read from
    /// CaratterizzazioniVersion.
    /// </summary>
    string? SaveCaratterizzazioni(int id, IReadOnlyList<int> tipoIds,
                                  string? expectedVersion = null);
    string CaratterizzazioniVersion(int id);
}
