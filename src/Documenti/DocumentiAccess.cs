/*
 * Decides whether the current user may read a document by asking the repository with the user's id
 * and the HasDocumentiPers1 flag. EnsureCanRead turns a refusal into the same not-found error as a
 * missing document.
 */
using Microsoft.Extensions.Configuration;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.User;

namespace Syrilio.Documenti;

/// <summary>
/// Controlli di visibilita' dei documenti del modulo Documenti.
/// </summary>
public class DocumentiAccess
{
    private readonly DocArchivioRepository _repo;
    private readonly CurrentUser _current;

    public DocumentiAccess(DocArchivioRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>Lancia <see cref="ApiException.NotFound"/> se il documento non e' visibile all'utente corrente.</summary>
    public virtual void EnsureCanRead(int idDocumento)
    {
        if (!CanRead(idDocumento))
        {
            // 404 volutamente uniforme con "id inesistente": non e' possibile sondare, dall'esterno,
            // l'esistenza di documenti a cui non si e' abilitati ad accedere.
            throw ApiException.NotFound("Documento non trovato.");
        }
    }

    /// <summary>
    /// RequireUser runs inside the call, so every check needs an authenticated user.
    /// </summary>
    public virtual bool CanRead(int idDocumento) =>
        _repo.IsDocumentReadable(idDocumento, _current.RequireUser().Id, _current.HasDocumentiPers1());
}
