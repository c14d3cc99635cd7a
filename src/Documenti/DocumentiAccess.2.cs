/*
 * Checks whether the current user may read a document, reporting an unreadable one as not found.
 */
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;

namespace Syrilio.Documenti;

/// <summary>Controllo di lettura dei documenti per l'utente corrente.</summary>
public class DocumentiAccess
{
    private readonly DocArchivioRepository _repo;
    private readonly CurrentUser _current;

    public DocumentiAccess(DocArchivioRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    public virtual void EnsureCanRead(int idDocumento)
    {
        // Unreadable documents surface as not found instead of forbidden.
        if (!CanRead(idDocumento))
            throw ApiException.NotFound("Documento non trovato.");
    }

    /// <summary>
    /// Requires a logged-in user and passes the HasDocumentiPers1 flag to the repository.
    /// </summary>
    public virtual bool CanRead(int idDocumento) =>
        _repo.IsDocumentReadable(idDocumento, _current.RequireUser().Id, _current.HasDocumentiPers1());
}
