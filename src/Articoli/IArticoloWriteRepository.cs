/*
 * Write port for items: checks that type and category exist, creates, loads for edit or merge,
 * updates against prior values, and deletes after a block-reason check.
 */
namespace Syrilio.Articoli;

public interface IArticoloWriteRepository
{
    bool TipoExists(int idTipoArticolo);
    bool CategoriaExists(int idCategoriaMerce);
    int CreateWithNewId(ArticoloForm f, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, ArticoloForm f, string noteHtml, string noteTxt, IDictionary<string, object?> prior);
    string? DeleteBlockReason(int id);
    int DeleteCascade(int id);
}
