/*
 * Resolves the signed-in user from the ASP.NET session and answers permission questions about that
 * user for each application area. A missing user is reported as a 401 and a missing permission as
 * a 403, both through ApiException. Almost every instance query first calls RequireUser, which
 * reads the Utente stored under SessionKey. It then passes the user's Id and a KordApp code to
 * PrivilegiRepository, which returns a Privilegi set, PersFlags or a boolean. The Require* helpers
 * hand a Privilegi set to the static Require, which asks the Perm whether that set grants it. Only
 * the AltreAnagrafiche flags are cached on the instance, and many members are virtual so
 * subclasses can override them.
 */
using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Privilegi;
using Syrilio.User;

namespace Syrilio.Auth;

/// <summary>
/// Risolve l'utente corrente dalla sessione (cookie ASP.NET). Come la SessionServlet
/// Java: utente autenticato, richiesta di ruolo, verifica privilegi.
/// </summary>
public class CurrentUser
{
    /// <summary>
    /// Key under which the Utente object sits in the session; SessionUser reads only this key, so
    /// the code that stores the user must use the same string.
    /// </summary>
    public const string SessionKey = "utente";

    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Every permission lookup goes through this repository, and apart from the AltreAnagrafiche
    /// flags nothing is cached here, so repeated calls repeat the query.
    /// </summary>
    private readonly PrivilegiRepository _privilegi;
    /// <summary>
    /// Null means not loaded yet; once AltreAnagrafichePers fills it, the value is reused for the
    /// lifetime of this instance, so later privilege changes are not seen by it.
    /// </summary>
    private PersFlags? _altreAnagrafichePers;

    public CurrentUser(IHttpContextAccessor http, PrivilegiRepository privilegi)
    {
        _http = http;
        _privilegi = privilegi;
    }

    /// <summary>
    /// Precondition: used only inside an HTTP request; if the accessor has no context, SessionUser
    /// fails when it reads ctx.Session.
    /// </summary>
    private HttpContext Ctx => _http.HttpContext!;

    /// <summary>
    /// Every per-user check below calls this first, so any permission query made without a session
    /// user ends as 401 Unauthorized rather than 403.
    /// </summary>
    public virtual Utente RequireUser()
    {
        var u = SessionUser(Ctx);
        if (u is null)
            throw new ApiException(System.Net.HttpStatusCode.Unauthorized, "AUTH", "Non autenticato");
        return u;
    }

    /// <summary>Logica Pers1 della MenuTreeServlet.</summary>
    public virtual bool HasMenuPers1() => _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.Menu);

    /// <summary>
    /// Returns the raw per-app flags for Eventi, whereas EventiPrivs returns the Privilegi set that
    /// Require checks against a Perm.
    /// </summary>
    public virtual PersFlags EventiPers() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.Eventi);

    public virtual PersFlags MenuPers() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.Menu);

    public virtual Privilegi.Privilegi MessaggiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Messaggi);

    /// <summary>Equivalente di CurrentUser.requireMessaggi(perm).</summary>
    public void RequireMessaggi(Perm perm) => Require(MessaggiPrivs(), perm);

    /// <summary>User.hasMessaggiPers1() del central.</summary>
    public virtual bool HasMessaggiPers1() => _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.Messaggi);

    /// <summary>
    /// Takes the app code as a plain int, so a caller can pass any code, not only one named in
    /// KordApp.
    /// </summary>
    public virtual Privilegi.Privilegi PrivsForKordApp(int kordApp) =>
        _privilegi.ForUserKordApp(RequireUser().Id, kordApp);

    public Privilegi.PersFlags PersForKordApp(int kordApp) =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, kordApp);

    /// <summary>
    /// Resolves the user once and asks the repository for all the given app codes in one call,
    /// returning the sets keyed by app code.
    /// </summary>
    public virtual IReadOnlyDictionary<int, Privilegi.Privilegi> PrivsForKordApps(IReadOnlyCollection<int> kordApps) =>
        _privilegi.ForUserKordApps(RequireUser().Id, kordApps);

    public Privilegi.Privilegi CliforPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Clifor);

    /// <summary>Equivalente di CurrentUser.requireClifor(perm).</summary>
    public void RequireClifor(Perm perm) => Require(CliforPrivs(), perm);


    /// <summary>
    /// Pers1 only; CanChangeCliforTipo below is looser and also accepts Pers2.
    /// </summary>
    public bool HasCliforPers1() =>
        _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.Clifor);

    public bool CanChangeCliforTipo() =>
        _privilegi.HasPers1OrPers2ForKordApp(RequireUser().Id, (int)KordApp.Clifor);

    public virtual Privilegi.Privilegi PersonalePrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Personale);

    /// <summary>Equivalente di CurrentUser.requirePersonale(perm).</summary>
    public void RequirePersonale(Perm perm) => Require(PersonalePrivs(), perm);

    /// <summary>Equivalente di UtentePrivilegiDAO.utenteIsPers1.</summary>
    public bool HasPersonalePers1() => _privilegi.HasPers1(RequireUser().Id);

    /// <summary>
    /// HasPersonalePers1 calls HasPers1 with only the user Id, while this reads the flags scoped to
    /// the Personale app code, so the two can answer differently.
    /// </summary>
    public PersFlags PersonalePers() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.Personale);

    public Privilegi.Privilegi FunzioniPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Funzioni);

    /// <summary>Equivalente di CurrentUser.requireFunzioni(perm).</summary>
    public void RequireFunzioni(Perm perm) => Require(FunzioniPrivs(), perm);

    public Privilegi.Privilegi EventiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Eventi);

    /// <summary>Equivalente di CurrentUser.requireEventi(perm).</summary>
    public void RequireEventi(Perm perm) => Require(EventiPrivs(), perm);

    /// <summary>Equivalente di CurrentUser.hasEventiPers1().</summary>
    public bool HasEventiPers1() =>
        _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.Eventi);

    public virtual Privilegi.Privilegi AltreAnagrafichePrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.AltreAnagrafiche);

    /// <summary>Equivalente di CurrentUser.requireAltreAnagrafiche(perm).</summary>
    public void RequireAltreAnagrafiche(Perm perm) => Require(AltreAnagrafichePrivs(), perm);

    /// <summary>
    /// Because of ??=, only the first call runs RequireUser and the query; later calls return the
    /// cached flags without checking the session again.
    /// </summary>
    public virtual PersFlags AltreAnagrafichePers() =>
        _altreAnagrafichePers ??= _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.AltreAnagrafiche);

    /// <summary>Equivalente di Utente.hasAltreAnagrafichePers1() / hasAltreAnagrafichePers1or2().</summary>
    public bool HasAltreAnagrafichePers1() => AltreAnagrafichePers().Pers1;

    /// <summary>
    /// Tree administration is granted by either Pers1 or Pers2, read from the cached flags, so this
    /// makes no repository call after the first.
    /// </summary>
    public bool HasAltreAnagraficheTreeAdmin()
    {
        var f = AltreAnagrafichePers();
        return f.Pers1 || f.Pers2;
    }

    public virtual Privilegi.Privilegi InterventiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Interventi);

    /// <summary>Equivalente di CurrentUser.requireInterventi(perm).</summary>
    public void RequireInterventi(Perm perm) => Require(InterventiPrivs(), perm);

    /// <summary>Equivalente di Utente.isInterventiPers1().</summary>
    public virtual PersFlags InterventiPers() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.Interventi);

    /// <summary>Equivalente del legacy user.isDocumentiPers1().</summary>
    public virtual bool HasDocumentiPers1() =>
        _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    public Privilegi.Privilegi ModelliEventiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.ModelliEventi);

    /// <summary>Equivalente di CurrentUser.requireModelliEventi(perm).</summary>
    public void RequireModelliEventi(Perm perm) => Require(ModelliEventiPrivs(), perm);

    public virtual Privilegi.Privilegi ArticoliPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Articoli);

    /// <summary>Equivalente di CurrentUser.requireArticoli(perm).</summary>
    public void RequireArticoli(Perm perm) => Require(ArticoliPrivs(), perm);

    public Privilegi.Privilegi PrivatiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Privati);

    /// <summary>Equivalente di CurrentUser.requirePrivati(perm).</summary>
    public void RequirePrivati(Perm perm) => Require(PrivatiPrivs(), perm);

    public Privilegi.Privilegi OrganigrammiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Organigrammi);

    /// <summary>Equivalente di CurrentUser.requireOrganigrammi(perm).</summary>
    public void RequireOrganigrammi(Perm perm) => Require(OrganigrammiPrivs(), perm);

    public Privilegi.Privilegi CruscottiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Cruscotti);

    /// <summary>Equivalente di CurrentUser.requireCruscotti(perm).</summary>
    public void RequireCruscotti(Perm perm) => Require(CruscottiPrivs(), perm);

    /// <summary>Equivalente di Utente.hasCruscottiManage() (PERS1 o PRINT).</summary>
    public bool HasCruscottiManage() =>
        _privilegi.HasManageForKordApp(RequireUser().Id, (int)KordApp.Cruscotti);

    /// <summary>Equivalente di CurrentUser.requireCruscottiManage().</summary>
    public void RequireCruscottiManage()
    {
        // HasCruscottiManage calls RequireUser, so a missing session user still produces 401
        // before this 403 can be thrown.
        if (!HasCruscottiManage())
            throw ApiException.Forbidden("Permesso negato: gestione cruscotti");
    }

    /// <summary>Equivalente di Utente.hasCruscottiEdit() (solo PERS1).</summary>
    public bool HasCruscottiEdit() =>
        _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.Cruscotti);

    /// <summary>Equivalente di CurrentUser.requireCruscottiEdit().</summary>
    public void RequireCruscottiEdit()
    {
        // Editing is stricter than managing: it needs Pers1, while manage also accepts the other
        // flag checked by HasManageForKordApp.
        if (!HasCruscottiEdit())
            throw ApiException.Forbidden("Permesso negato: modifica cruscotti");
    }

    public virtual Privilegi.Privilegi ProgettiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Progetti);

    /// <summary>Equivalente di CurrentUser.requireProgetti(perm).</summary>
    public void RequireProgetti(Perm perm) => Require(ProgettiPrivs(), perm);

    public virtual PersFlags ProgettiPers() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.Progetti);

    /// <summary>
    /// Runs the same query as RegProgettiPersFlags and keeps only Pers3; a caller needing several
    /// flags should use RegProgettiPersFlags once instead of querying repeatedly.
    /// </summary>
    public virtual bool RegProgettiPers3() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.RegistroProgetti).Pers3;

    public virtual PersFlags RegProgettiPersFlags() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.RegistroProgetti);

    public virtual Privilegi.Privilegi RegProgettiPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.RegistroProgetti);

    /// <summary>Equivalente di CurrentUser.requireRegProgetti(perm).</summary>
    public void RequireRegProgetti(Perm perm) => Require(RegProgettiPrivs(), perm);

    /// <summary>Equivalente di Utente.hasProgettiAdmin() (PERS1 o PERS2).</summary>
    public bool HasProgettiAdmin()
    {
        // Same Pers1-or-Pers2 rule as HasAltreAnagraficheTreeAdmin, but ProgettiPers is not
        // cached, so each call queries the repository.
        var f = ProgettiPers();
        return f.Pers1 || f.Pers2;
    }

    public virtual Privilegi.Privilegi DocArchivioPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    public virtual Privilegi.Privilegi ChecklistPrivs() =>
        _privilegi.ForUserKordApp(RequireUser().Id, (int)KordApp.Checklist);

    /// <summary>Equivalente di CurrentUser.requireChecklist(perm).</summary>
    public void RequireChecklist(Perm perm) => Require(ChecklistPrivs(), perm);

    /// <summary>
    /// Reads the flag from the Utente object held in the session, not from the repository, so it
    /// reflects whatever was stored there.
    /// </summary>
    public virtual bool IsAdministrator() => RequireUser().IsAdministrator;

    /// <summary>
    /// Uses the same DocArchivio app code as HasDocumentiPers1, IsDocArchivioAdmin and the export,
    /// print and email checks below.
    /// </summary>
    public void RequireDocArchivio(Perm perm) => Require(DocArchivioPrivs(), perm);

    /// <summary>Equivalente di Utente.isDocumentiPers1() nel flusso Documenti/archivio.</summary>
    public virtual bool IsDocArchivioAdmin() =>
        _privilegi.HasPers1ForKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    /// <summary>Equivalente di CurrentUser.canSeeObsoleteDocs: Pers1 o Pers2 su app 12.</summary>
    public bool CanSeeObsoleteDocs() =>
        _privilegi.HasPers1OrPers2ForKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    /// <summary>Equivalente di CurrentUser.canExportDocuments.</summary>
    public bool CanExportDocuments() =>
        _privilegi.HasExportForKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    /// <summary>User.hasPrintPers() (Print di kord_app 12).</summary>
    public bool CanPrintDocuments() =>
        _privilegi.PersFlagsForKordApp(RequireUser().Id, (int)KordApp.DocArchivio).Print;

    /// <summary>403 se l'utente non ha il flag Print sull'applicazione indicata.</summary>
    public virtual void RequirePrintForKordApp(int kordApp)
    {
        // Resolves the user (401 if absent), loads the flags for the given app, then delegates to
        // RequirePrint for the 403.
        RequirePrint(_privilegi.PersFlagsForKordApp(RequireUser().Id, kordApp));
    }

    /// <summary>Flag già risolti di un'anagrafica (niente I/O): 403 se !flags.Print.</summary>
    public static void RequirePrint(PersFlags flags)
    {
        // Static and free of I/O, so a caller that already holds PersFlags can check Print without
        // another query.
        if (!flags.Print)
            throw ApiException.Forbidden("Permesso negato: PRINT");
    }

    /// <summary>User.hasEmailPers() su kord_app 12 (nessuna esclusione, solo MENU_PERS4).</summary>
    public virtual bool CanEmailDocuments() =>
        _privilegi.HasEmailForKordApp(RequireUser().Id, (int)KordApp.DocArchivio);

    /// <summary>
    /// Same email check as CanEmailDocuments, but for any app code passed by the caller.
    /// </summary>
    public virtual bool CanEmailForKordApp(int kordApp) =>
        _privilegi.HasEmailForKordApp(RequireUser().Id, kordApp);

    /// <summary>
    /// Static so it works with any HttpContext without an instance; RequireUser turns a null result
    /// into 401.
    /// </summary>
    public static Utente? SessionUser(HttpContext ctx) => ctx.Session.GetObject<Utente>(SessionKey);

    public static void Require(Privilegi.Privilegi p, Perm perm)
    {
        // The message is built from the Perm's text upper-cased, so a Perm printing as "edit"
        // yields "Permesso negato: EDIT".
        if (!perm.GrantedBy(p))
            throw ApiException.Forbidden("Permesso negato: " + perm.ToString().ToUpperInvariant());
    }
}
