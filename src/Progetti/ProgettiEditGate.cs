using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Progetti;

/// <summary>Write gate per edit/delete progetti: composizione privilegi Progetti, responsabile del progetto e membership interfaccia. Throw 403/404 via ApiException.</summary>
public sealed class ProgettiEditGate
{
    private readonly ProgettiRepository _repo;
    private readonly ProgettiAccess _access;
    private readonly CurrentUser _current;

    public ProgettiEditGate(ProgettiRepository repo, ProgettiAccess access, CurrentUser current)
    {
        _repo = repo;
        _access = access;
        _current = current;
    }

    /// <summary>Assert permesso edit progetto: Progetti &gt;= Update + gate read comune + composizione (Update, IsResponsabile, Pers, membership interfaccia). Progetto senza responsabile = 404. Restituisce l'id utente.</summary>
    public int EnsureCanEdit(int id)
    {
        var p = _current.ProgettiPrivs();
        // The Update privilege is required up front; ComputeCanEdit still receives p.Update, so
        // both checks see the same flag.
        CurrentUser.Require(p, Perm.Update);
        // The common read gate runs before the user id is read, so a project the user cannot open
        // fails there first.
        _access.EnsureCanOpen(id);
        int me = _current.RequireUser().Id;
        // A project with no manager is reported as 404 before any rights are evaluated, so callers
        // cannot tell it apart from a missing project.
        int? responsabile = _repo.ResponsabileOf(id)
            ?? throw ApiException.NotFound("Progetto non trovato");
        (bool interfMember, bool interfRow) = _repo.InterfacciaMembership(id, me);
        var pers = _current.ProgettiPers();

        // The interface flags are passed to ComputeCanEdit alongside role and manager status, so
        // interface membership can count toward edit rights, while EnsureCanDelete never reads
        // them.
        if (!ProgettoDetail.ComputeCanEdit(p.Update, responsabile == me, pers, interfMember, interfRow))
            throw ApiException.Forbidden("Non si dispone dei diritti necessari per eseguire l'operazione richiesta");
        return me;
    }

    /// <summary>Assert permesso delete progetto: Progetti &gt;= Delete + gate read comune + composizione (Delete, IsResponsabile, Pers) - no membership interfaccia per Delete.</summary>
    public void EnsureCanDelete(int id)
    {
        var p = _current.ProgettiPrivs();
        CurrentUser.Require(p, Perm.Delete);
        _access.EnsureCanOpen(id);
        int me = _current.RequireUser().Id;
        int? responsabile = _repo.ResponsabileOf(id) ?? throw ApiException.NotFound("Progetto non trovato");

        if (!ProgettoDetail.ComputeCanDelete(p.Delete, responsabile == me, _current.ProgettiPers()))
            throw ApiException.Forbidden("Attenzione! L'operazione non può essere eseguita in quanto non si possiedono i privilegi necessari");
    }

    /// <summary>Assert visibilita ricavi della fase: 403 se il contesto non passa RicaviGate.</summary>
    public void EnsureRicaviVisible(int id)
    {
        var ctx = FaseContext(id);
        if (!ctx.RicaviGate) throw ApiException.Forbidden("Non si dispone dei diritti necessari per eseguire l'operazione richiesta");
    }

    /// <summary>Matrice costi: Pers1|Pers2 = 'tutte', poi Responsabile del progetto = 'tutte', altrimenti decide Pers3.</summary>
    public bool CostiTutte(int id)
    {
        var pers = _current.ProgettiPers();
        // Pers1 or Pers2 sees all costs without any repository lookup.
        if (pers.Pers1 || pers.Pers2) return true;
        int? responsabile = _repo.ResponsabileOf(id);
        int me = _current.RequireUser().Id;
        // When the project has no manager, responsabile is null and never equals me, so the
        // decision falls to Pers3.
        if (responsabile == me) return true;
        return _current.RegProgettiPers3();
    }

    public FaseEditContext FaseContext(int id)
    {
        var pers = _current.ProgettiPers();
        // A project without a manager yields false here rather than 404, unlike the edit and
        // delete gates.
        bool responsabile = _repo.ResponsabileOf(id) == _current.RequireUser().Id;
        return new FaseEditContext(pers.Pers1, pers.Pers2, pers.Pers4, responsabile, _current.RequireUser().Id);
    }
}
