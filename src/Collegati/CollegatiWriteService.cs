/*
 * Checks each link write before passing it to CollegatiRepository. Except for Remove, every method
 * first tests that the document or link exists, then makes one repository write. Each repository
 * call opens its own connection, so a check and its write are not atomic.
 */
using Microsoft.Data.SqlClient;
using Syrilio.Common;

namespace Syrilio.Collegati;

/// <summary>Writes for document links: add, remove, pin/unpin a revision, note.</summary>
public sealed class CollegatiWriteService
{
    private readonly CollegatiRepository _repo;
    public CollegatiWriteService(CollegatiRepository repo) => _repo = repo;

    public void Add(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        if (idDocumento <= 0) throw ApiException.Validation("idDocumento", "Documento non valido");
        if (_repo.IsLinked(m, itemId, idDocumento)) throw ApiException.Conflict("Documento già collegato");
        try
        {
            _repo.AddLink(m, itemId, idDocumento);
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            throw ApiException.Conflict("Documento già collegato");
        }
    }

    public void Remove(CollegatiModuleConfig m, int itemId, int idDocumento)
        => _repo.RemoveLink(m, itemId, idDocumento);

    public void Lock(CollegatiModuleConfig m, int itemId, int idDocumento, int idRevisione)
    {
        if (!_repo.IsLinked(m, itemId, idDocumento)) throw ApiException.NotFound("Collegamento inesistente");
        // This blocks pinning another document's revision, which ForModule would otherwise show,
        // because it joins the pinned revision only by ID_REVISIONE.
        if (!_repo.RevisionBelongsToDocument(idRevisione, idDocumento))
            throw ApiException.Validation("idRevisione", "Revisione non valida per il documento");
        _repo.SetLockedRevision(m, itemId, idDocumento, idRevisione);
    }

    public void Unlock(CollegatiModuleConfig m, int itemId, int idDocumento)
    {
        if (!_repo.IsLinked(m, itemId, idDocumento)) throw ApiException.NotFound("Collegamento inesistente");
        _repo.SetLockedRevision(m, itemId, idDocumento, null);
    }

    public void SetNote(CollegatiModuleConfig m, int itemId, int idDocumento, string? note)
    {
        if (!_repo.IsLinked(m, itemId, idDocumento)) throw ApiException.NotFound("Collegamento inesistente");
        // Blank notes are stored as null, and longer notes are cut to their first 255 characters.
        var text = string.IsNullOrWhiteSpace(note) ? null : note.Length > 255 ? note[..255] : note;
        _repo.SetNote(m, itemId, idDocumento, text);
    }
}
