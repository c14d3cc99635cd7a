using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Controllo di accesso a un progetto, compreso il bypass degli utenti col privilegio 'ProgettiAdmin'.
/// </summary>
public class ProgettiAccess
{
    private readonly ProgettiRepository _repo;
    private readonly CurrentUser _current;

    public ProgettiAccess(ProgettiRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>Pretende il diritto di aprire il progetto; 404 se non esiste, 403 se non è abilitato.</summary>
    public virtual void EnsureCanOpen(int idProgetto)
    {
        // Administrators skip the per-user check but still get 404 for a missing project.
        if (_current.HasProgettiAdmin())
        {
            if (!_repo.Exists(idProgetto))
                throw ApiException.NotFound("Progetto non trovato");
            return;
        }
        // CanOpen returns null for a missing project, false for a project the user may not open.
        var allowed = _repo.CanOpen(idProgetto, _current.RequireUser().Id);
        if (allowed is null)
            throw ApiException.NotFound("Progetto non trovato");
        // True falls through, granting access.
        if (allowed == false)
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per eseguire l'operazione richiesta");
    }
}
