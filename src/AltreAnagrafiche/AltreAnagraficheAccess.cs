/*
 * Written for the callers that gate an asset record (controllers of Documenti, Cdata, Collegamenti,
 * Promemoria, Interventi, Printing, Qapp): EnsureCanOpen and EnsureCanEdit throw 404 for a missing
 * record and 403 when refused, and hand back the record's access state. The rules are the ones of
 * AltreAnagrafichePolicy.
 */
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.AltreAnagrafiche;

/// <summary>Controllo di accesso a un'altra anagrafica (cespite).</summary>
public class AltreAnagraficheAccess
{
    private const string Denied = "Non si dispone dei diritti necessari per eseguire l'operazione richiesta";

    private readonly AltreAnagraficheRepository _repo;
    private readonly CurrentUser _current;

    public AltreAnagraficheAccess(AltreAnagraficheRepository repo, CurrentUser current)
    {
        _repo = repo;
        _current = current;
    }

    /// <summary>Pretende il diritto di aprire il record; 404 se non esiste, 403 se non è abilitato.</summary>
    public virtual CespiteAccessState EnsureCanOpen(int id)
    {
        var state = _repo.AccessState(id, _current.RequireUser().Id, _current.HasAltreAnagrafichePers1())
            ?? throw ApiException.NotFound("Altra anagrafica non trovata");
        if (!state.CanOpen)
            throw ApiException.Forbidden(Denied);
        return state;
    }

    /// <summary>Pretende il diritto di modificare il record: Update, nessun blocco, non modello.</summary>
    public virtual CespiteAccessState EnsureCanEdit(int id)
    {
        var state = EnsureCanOpen(id);
        if (!state.CanModify || state.Locked || state.Template || !_current.AltreAnagrafichePrivs().Update)
            throw ApiException.Forbidden(Denied);
        return state;
    }
}
