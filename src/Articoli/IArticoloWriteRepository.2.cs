namespace Syrilio.Articoli;

/// <summary>
/// The writable Articoli domain: insert with the new id, load-for-edit,
/// update and the cascade delete.
/// </summary>
public interface IArticoloWriteRepository
{
    /// <summary>
    /// Existence check for the foreign key that an ArticoloForm carries.
    /// </summary>
    bool TipoExists(int idTipoArticolo);

    bool CategoriaExists(int idCategoriaMerce);

    /// <summary>
    /// Inserts the row and returns its new id. The note is passed both as HTML and as plain text.
    /// </summary>
    int CreateWithNewId(ArticoloForm f, string noteHtml, string noteTxt);

    /// <summary>The row as column name to value; null when the id does not exist.</summary>
    IDictionary<string, object?>? LoadEditable(int id);

    /// <summary>The row as column name to value for the merge; null when the row vanished.</summary>
    IDictionary<string, object?>? LoadForMerge(int id);

    int Update(int id, ArticoloForm f, string noteHtml, string noteTxt, IDictionary<string, object?>? prior);

    string? DeleteBlockReason(int id);

    int DeleteCascade(int id);
}
