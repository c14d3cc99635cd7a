/*
 * Resolves the signed-in user's rubrica permissions and turns them into checks that throw a
 * Forbidden ApiException. Access reads the privileges and personal flags for RubricaApp once per
 * instance and caches them. Each Require method checks Execute before looking at any tab flag. The
 * Clifor and Personale helpers read CliforApp and PersonaleApp privileges again on every call.
 */
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Privilegi;

namespace Syrilio.Rubrica;

public sealed class RubricaAccessService
{
    private const int RubricaApp = 9;
    private const int CliforApp = 5;
    private const int PersonaleApp = 7;

    private readonly CurrentUser _current;
    private readonly PrivilegiRepository _privs;
    /// <summary>
    /// Set on the first Access call and returned as-is afterwards, so privilege changes made later
    /// in this instance's lifetime are not seen.
    /// </summary>
    private RubricaAccess? _cached;

    public RubricaAccessService(CurrentUser current, PrivilegiRepository privs)
    {
        _current = current;
        _privs = privs;
    }

    public int UserId => _current.RequireUser().Id;

    public RubricaAccess Access()
    {
        if (_cached is not null) return _cached;
        int uid = UserId;
        Syrilio.Privilegi.Privilegi p = _privs.ForUserKordApp(uid, RubricaApp);
        PersFlags pf = _privs.PersFlagsForKordApp(uid, RubricaApp);
        return _cached = RubricaAccess.From(p.Execute, pf.Pers1, pf.Pers2, pf.Pers3, pf.Pers4, p.DatiP);
    }

    /// <summary>
    /// Not cached, unlike Access: each call queries the repository again.
    /// </summary>
    public bool CliforPers1() => _privs.HasPers1ForKordApp(UserId, CliforApp);
    public bool PersonalePers1() => _privs.HasPers1ForKordApp(UserId, PersonaleApp);
    public bool CliforDatiP() => _privs.ForUserKordApp(UserId, CliforApp).DatiP;
    public bool PersonaleDatiP() => _privs.ForUserKordApp(UserId, PersonaleApp).DatiP;

    public void RequireExecute()
    {
        if (!Access().Execute) throw ApiException.Forbidden("Permesso negato: RUBRICA");
    }

    // Esecuzione base + elenco visibile.
    public void RequireClienti() => RequireTab(Access().Clienti);
    public void RequireFornitori() => RequireTab(Access().Fornitori);
    public void RequirePersonale() => RequireTab(Access().Personale);
    public void RequirePrivati() => RequireTab(Access().Privati);
    /// <summary>
    /// Passes if either the clients or the suppliers tab is visible, and denies only when both are
    /// hidden.
    /// </summary>
    public void RequireCliforTab()
    {
        RequireExecute();
        var a = Access();
        if (!a.Clienti && !a.Fornitori) Deny();
    }

    /// <summary>
    /// Because Execute is checked first, a user without Execute is refused even when the tab flag
    /// is set.
    /// </summary>
    private void RequireTab(bool visible)
    {
        RequireExecute();
        if (!visible) Deny();
    }

    private static void Deny() => throw ApiException.Forbidden("Permesso negato: RUBRICA");
}
