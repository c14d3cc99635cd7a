/*
 * Write port for private persons: type flags, creation, loading for edit or merge, update against
 * prior values, link checks, cascade delete and a version-checked save of characterizations.
 */
namespace Syrilio.Privati;

public interface IPrivatoWriteRepository
{
    PrivatoTipoFlags LoadTipoFlags(int idTipo);
    int Create(PrivatoForm form, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, PrivatoForm form, string noteHtml, string noteTxt, IDictionary<string, object?> prior);
    /// <summary>
    /// HasLinks and HasHiddenLinks are read separately, so a caller can tell links that are visible
    /// from links that are hidden.
    /// </summary>
    bool HasLinks(int id);
    bool HasHiddenLinks(int id);
    int DeleteCascade(int id);
    /// <summary>
    /// Riscrive le caratterizzazioni. Se <paramref name="expectedVersion"/> non coincide
    /// con quella attuale non scrive nulla e
    /// restituisce la versione attuale: l'operatore conferma consapevole la sostituzione o
    /// annulla. La versione si legge con <see cref="CaratterizzazioniVersion"/>.
    /// </summary>
    string? SaveCaratterizzazioni(int id, IReadOnlyList<int> tipoIds, string? expectedVersion = null);
    /// <summary>
    /// Read before editing and pass back as expectedVersion; null is a possible result.
    /// </summary>
    string? CaratterizzazioniVersion(int id);
}
