/*
 * Serves the settings screens under api/opzioni, where each screen is an area and section pair
 * looked up in OpzioniCatalog. Almost every endpoint follows the same path: it resolves the keys,
 * checks the caller's privilege for the area's KordApp, and then either picks a dedicated
 * OpzioniRepository method by comparing area and section keys or falls back to the generic Load,
 * Insert, Update or Delete. The order of those key tests matters, because branches placed before
 * the `section.Special` check serve sections that the generic path refuses. Several read endpoints
 * publish a data version through DataVersionHttp, and the matching saves pass the client's sent
 * version to the repository and publish the version it returns. Deleting a QApp first pings the
 * remote QApp through AppManQAppDeletion and asks it to delete itself, and falls back to a local
 * cascade only after explicit confirmation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Common;
using Syrilio.Mfa;
using Syrilio.Privilegi;

namespace Syrilio.Opzioni;

[ApiController]
[Route("api/opzioni")]
public sealed class OpzioniController : ControllerBase
{
    /// <summary>
    /// Gives both the logged-in user (RequireUser) and the per-KordApp privilege set
    /// (PrivsForKordApp) that every endpoint checks.
    /// </summary>
    private readonly CurrentUser _current;
    private readonly OpzioniRepository _repo;
    /// <summary>
    /// Used only by the connection test endpoint, to try a username and password.
    /// </summary>
    private readonly SqlAuthService _sqlAuth;
    /// <summary>
    /// Backs the MFA state, enrollment list and reset endpoints; each of them asks IsEnabled first.
    /// </summary>
    private readonly MfaRepository _mfa;
    /// <summary>
    /// Used by the QApp reachability endpoint and by the qapp-web branch of Delete, both for
    /// PingAsync and for RequestSelfDeletionAsync.
    /// </summary>
    private readonly AppManQAppDeletion _qappDeletion;

    public OpzioniController(CurrentUser current, OpzioniRepository repo, SqlAuthService sqlAuth, MfaRepository mfa, AppManQAppDeletion qappDeletion)
    {
        _current = current;
        _repo = repo;
        _sqlAuth = sqlAuth;
        _mfa = mfa;
        _qappDeletion = qappDeletion;
    }

    /// <summary>
    /// Builds the client's menu. Areas where the caller lacks Execute are dropped. Each section's
    /// insert, update and delete flags are ANDed with the area privilege, so a section marked
    /// CanDelete still reports false when the user has no Delete on that KordApp.
    /// </summary>
    [HttpGet("catalog")]
    public IReadOnlyList<OpzioniAreaInfo> Catalog()
    {
        // The user is fetched once up front because the section filter below reads TipoUtente for
        // every area.
        var user = _current.RequireUser();
        // The section filter hides the "parametri" section of progetti, eventi and documenti
        // unless TipoUtente is 2. For example, eventi/parametri with TipoUtente 1 fails all three
        // clauses and is dropped, while clifor/parametri passes the first clause and is kept. A
        // null PopupActions becomes an empty array.
        return OpzioniCatalog.Areas
            .Select(area => new { area, privileges = _current.PrivsForKordApp(area.KordApp) })
            .Where(x => x.privileges.Execute)
            .Select(x => new OpzioniAreaInfo(
                x.area.Key,
                x.area.Caption,
                x.area.Icon,
                x.area.KordApp,
                new OpzioniPrivileges(x.privileges.Execute, x.privileges.Insert, x.privileges.Update, x.privileges.Delete),
                x.area.Sections
                    .Where(s => (x.area.Key is not ("progetti" or "eventi" or "documenti") || s.Key != "parametri") || user.TipoUtente == 2)
                    .Select(s => new OpzioniSectionInfo(
                        s.Key,
                        s.Caption,
                        s.CanInsert && x.privileges.Insert,
                        s.CanUpdate && x.privileges.Update,
                        s.CanDelete && x.privileges.Delete,
                        s.Special,
                        s.PopupActions ?? Array.Empty<string>()))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// Read endpoint for any section. The if-chain is ordered: the first matching key test returns
    /// a repository-specific payload, and a section that matches none reaches the generic Load at
    /// the end. Every payload is encoded through OpzioniTransport before it is sent.
    /// </summary>
    [HttpGet("{areaKey}/{sectionKey}")]
    public IActionResult Load(string areaKey, string sectionKey, [FromQuery] bool activeOnly = true, [FromQuery] bool activeClassesOnly = true, [FromQuery] bool activeAmbitiOnly = true, [FromQuery] int? sourceKordApp = null, [FromQuery] string? counterKind = null, [FromQuery] bool showHidden = false, [FromQuery] DateTime? from = null, [FromQuery] DateTime? to = null)
    {
        // Unknown area or section keys become a 404. showHidden only changes which section
        // definition is used, through WithHiddenClasses in Resolve.
        var (area, section) = Resolve(areaKey, sectionKey, showHidden);
        // Execute on the area's KordApp is the single privilege needed for any load, whatever the
        // section.
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        // The pattern binds as (area.Key == "appman" && section.Key is "app-main-window") or
        // "app-syrilio" only at the pattern level; `is "a" or "b"` is one pattern, so the whole
        // test reads area "appman" and key being either value. Both overview sections return
        // before the Special check below, so they load even when marked Special.
        if (area.Key == "appman" && section.Key is "app-main-window" or "app-syrilio")
        {
            // Both application overview sections receive the caller's Id along with the section
            // key, so the result is specific to the caller.
            return Response(_repo.LoadAppManApplicationOverview(section.Key, _current.RequireUser().Id));
        }
        if (area.Key == "appman" && section.Key == "elementi-menu")
        {
            return Response(_repo.LoadAppManMenuItems(section));
        }
        if (area.Key == "appman" && section.Key == "utenti")
        {
            return Response(_repo.LoadAppManUsers(section));
        }
        if (area.Key == "generali" && section.Key is "parametri-generali" or "addin")
        {
            return Response(_repo.LoadGeneralSingleton(section.Key));
        }
        // Project parameters need an administrator, TipoUtente 2, on top of Execute. They return
        // here, so the Special check below never applies to them.
        if (area.Key == "progetti" && section.Key == "parametri")
        {
            RequireProjectParametersAdministrator();
            return Response(_repo.LoadProjectParameters());
        }
        // Unlike progetti, this branch only adds the administrator check and does not return, so
        // event parameters continue through the Special check and the remaining tests to the
        // generic Load.
        if (area.Key == "eventi" && section.Key == "parametri")
        {
            RequireEventParametersAdministrator();
        }
        // Every branch above this line serves its section even if the catalog marks it Special;
        // every branch below is reached only for non-Special sections.
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        if (area.Key == "clifor" && section.Key == "ruoli")
        {
            return Response(_repo.LoadCliforRoles(activeOnly));
        }
        if (area.Key == "appman" && section.Key == "privilegi")
        {
            return Response(_repo.LoadAppManPrivileges(activeOnly));
        }
        if (area.Key == "appman" && section.Key == "calendar-utenti")
        {
            return Response(_repo.LoadAppManCalendarPermissions(activeOnly));
        }
        if (area.Key == "appman" && section.Key == "esterne-condivise")
        {
            return Response(_repo.LoadAppManSharedExternal(section));
        }
        if (area.Key == "appman" && section.Key == "log-modifiche")
        {
            return Response(_repo.LoadAppManChangeLog());
        }
        if (area.Key == "appman" && section.Key == "log-accessi")
        {
            // The access log period comes from the optional from and to query values, with today's
            // date passed as the reference for defaults.
            var range = AppManAccessLogRange.Resolve(from, to, DateTime.Today);
            return Response(_repo.LoadAppManAccessLog(range));
        }
        if (area.Key == "personale" && section.Key == "ruoli")
        {
            return Response(_repo.LoadPersonaleRoles(activeOnly));
        }
        if (area.Key == "eventi" && section.Key is "ruoli-classi" or "ruoli-ambiti")
        {
            return Response(_repo.LoadEventRoles(section.Key, activeOnly, activeClassesOnly, activeAmbitiOnly, _current.RequireUser().Id));
        }
        if (area.Key == "eventi" && section.Key is "esiti-classi" or "esiti-checklist-classi" or "ambiti-classi" or "stati-pubblici-classi")
        {
            return Response(_repo.LoadEventAssignmentMatrix(section.Key));
        }
        if (area.Key == "eventi" && section.Key == "contatori")
        {
            // When the query has no counterKind, "classe" is used.
            return Response(_repo.LoadEventCounters(section, counterKind ?? "classe"));
        }
        if (area.Key == "infrastrutture" && section.Key == "checklist-cespiti")
        {
            return Response(_repo.LoadInfrastructureChecklistMatrix());
        }
        if (area.Key == "infrastrutture" && section.Key == "parametri")
        {
            return Response(_repo.LoadInfrastructureParameters());
        }
        // Matched by table name rather than section key, so any section bound to
        // EVA_REFERENCE_TYPES, in any area, takes this path.
        if (section.Table == "EVA_REFERENCE_TYPES")
        {
            // The section's ScopeValue is the module whose reference types are shown; a section
            // without one gives a 404. sourceKordApp falls back to 4 when the query omits it.
            var moduleKordApp = section.ScopeValue ?? throw ApiException.NotFound("Configurazione riferimenti non disponibile");
            return Response(_repo.LoadReferenceTypes(section, moduleKordApp, sourceKordApp ?? 4));
        }
        return Response(_repo.Load(section));

        // Local function that wraps the encoded data in a 200. Inside this method its name hides
        // the inherited ControllerBase.Response property, so each Response(...) call above refers
        // to this function.
        IActionResult Response(OpzioniData data) => Ok(OpzioniTransport.Encode(data));
    }

    /// <summary>
    /// Resolves the fixed eventi/esiti-checklist keys only to reach the area's KordApp for the
    /// Execute check; the lookups are built for the caller's Id.
    /// </summary>
    [HttpGet("eventi/esiti-checklist/linked-models")]
    public EventChecklistLookups EventChecklistLinkedModels()
    {
        var (area, _) = Resolve("eventi", "esiti-checklist");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadEventChecklistLookups(_current.RequireUser().Id);
    }

    [HttpGet("eventi/esiti-checklist-classi/{resultTypeId:int}/generated-events")]
    public IReadOnlyList<EventChecklistGeneratedEvent> EventChecklistGeneratedEvents(int resultTypeId)
    {
        var (area, _) = Resolve("eventi", "esiti-checklist-classi");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadEventChecklistGeneratedEvents(resultTypeId);
    }

    /// <summary>
    /// Shared access configuration is read with Execute and saved, by the PUT below, with Update;
    /// both use the appman/accessi-condivisi keys for the lookup.
    /// </summary>
    [HttpGet("appman/accessi-condivisi/configuration")]
    public AppManSharedAccessData SharedAccess()
    {
        var (area, _) = Resolve("appman", "accessi-condivisi");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadAppManSharedAccess();
    }

    [HttpPut("appman/accessi-condivisi/configuration")]
    public IActionResult SaveSharedAccess([FromBody] AppManSharedAccessWrite write)
    {
        var (area, _) = Resolve("appman", "accessi-condivisi");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        _repo.SaveAppManSharedAccess(write);
        return NoContent();
    }

    /// <summary>
    /// Needs only Update on the generali area; only the Password field of the body is passed to the
    /// repository.
    /// </summary>
    [HttpPut("generali/parametri-generali/administrator-password")]
    public IActionResult ChangeAdministratorPassword([FromBody] GeneralAdministratorPasswordWrite write)
    {
        var (area, _) = Resolve("generali", "parametri-generali");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        _repo.ChangeGeneralAdministratorPassword(write.Password);
        return NoContent();
    }

    [HttpGet("generali/parametri-generali/logos")]
    public GeneralLogos GeneralLogos()
    {
        var (area, _) = Resolve("generali", "parametri-generali");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadGeneralLogos();
    }

    [HttpPut("generali/parametri-generali/logos")]
    public IActionResult SaveGeneralLogos([FromBody] GeneralLogos write)
    {
        var (area, _) = Resolve("generali", "parametri-generali");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        _repo.SaveGeneralLogos(write);
        return NoContent();
    }

    /// <summary>
    /// This endpoint and most appman endpoints after it check privileges on the appman area
    /// directly, without resolving a section.
    /// </summary>
    [HttpGet("appman/duplicazioni/users")]
    public IReadOnlyList<AppManDuplicationUser> LoadAppManDuplicationUsers()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        return _repo.LoadAppManDuplicationUsers();
    }

    [HttpPost("appman/duplicazioni/execute")]
    public AppManDuplicationResult DuplicateAppManUser([FromBody] AppManDuplicationWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Update);
        return _repo.DuplicateAppManUser(write);
    }

    /// <summary>
    /// Needs Delete, the same privilege the qapp-web delete path requires, and uses the same
    /// PingAsync call. It reports whether the QApp answered and the error message if it did not.
    /// </summary>
    [HttpGet("appman/qapp-web/{id:int}/reachability")]
    public async Task<AppManQAppReachability> AppManQAppReachability(int id, CancellationToken ct)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Delete);
        // An id that the repository cannot find gives a 404 before any ping is made.
        var qapp = _repo.FindAppManQApp(id) ?? throw ApiException.NotFound("QApp non disponibile");
        var ping = await _qappDeletion.PingAsync(qapp, ct);
        return new AppManQAppReachability(ping.Ok, ping.ErrorMessage);
    }

    [HttpGet("appman/qapp-comandi/filter-choices")]
    public AppManQAppFilterChoices AppManQAppFilterChoices()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        return _repo.LoadAppManQAppFilterChoices();
    }

    [HttpGet("appman/users/defaults")]
    public AppManUserDefaults LoadAppManUserDefaults()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        return _repo.LoadAppManUserDefaults();
    }

    [HttpGet("appman/users/wizard-data")]
    public AppManUserWizardData LoadAppManUserWizardData()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        return _repo.LoadAppManUserWizardData(_current.RequireUser().Id);
    }

    [HttpGet("appman/users/summary")]
    public AppManUserSummary LoadAppManUserSummary()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        return _repo.LoadAppManUserSummary(_current.RequireUser().Id);
    }

    /// <summary>
    /// The single and batch creation endpoints, whether for new or existing personnel, all need
    /// Insert and pass the caller's Id together with the body.
    /// </summary>
    [HttpPost("appman/users/create-personnel")]
    public AppManCreatedCredential CreateAppManPersonnelUser([FromBody] AppManNewPersonnelUserWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Insert);
        return _repo.CreateAppManPersonnelUser(_current.RequireUser().Id, write);
    }

    [HttpPost("appman/users/use-existing-personnel")]
    public AppManCreatedCredential CreateAppManUserForPersonnel([FromBody] AppManExistingPersonnelUserWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Insert);
        return _repo.CreateAppManUserForPersonnel(_current.RequireUser().Id, write);
    }

    [HttpPost("appman/users/create-personnel/batch")]
    public IReadOnlyList<AppManCreatedCredential> CreateAppManPersonnelUsers([FromBody] AppManNewPersonnelUsersWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Insert);
        return _repo.CreateAppManPersonnelUsers(_current.RequireUser().Id, write);
    }

    [HttpPost("appman/users/use-existing-personnel/batch")]
    public IReadOnlyList<AppManCreatedCredential> CreateAppManUsersForPersonnel([FromBody] AppManExistingPersonnelUsersWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Insert);
        return _repo.CreateAppManUsersForPersonnel(_current.RequireUser().Id, write);
    }

    [HttpPost("appman/users")]
    public IActionResult CreateAppManUser([FromBody] AppManUserCreate write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Insert);
        // Returns only the new user's id, wrapped as {id}.
        return Ok(new { id = _repo.CreateAppManUser(write) });
    }

    /// <summary>
    /// This endpoint passes the caller's CodUtente, not the numeric Id used by the creation
    /// endpoints.
    /// </summary>
    [HttpPost("appman/users/{userId:int}/reset-password")]
    public AppManPasswordResetResult ResetAppManUserPassword(int userId)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Update);
        return _repo.ResetAppManUserPassword(userId, _current.RequireUser().CodUtente);
    }

    /// <summary>
    /// When MFA is disabled the enrollment list is not queried, and an empty array is returned
    /// together with enabled = false.
    /// </summary>
    [HttpGet("appman/users/mfa")]
    public AppManMfaState LoadAppManUsersMfa()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Execute);
        var enabled = _mfa.IsEnabled();
        return new AppManMfaState(enabled, enabled ? _mfa.ListEnrollments() : Array.Empty<MfaEnrolledUser>());
    }

    [HttpPost("appman/users/{userId:int}/reset-mfa")]
    public IActionResult ResetAppManUserMfa(int userId)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Update);
        // Resetting MFA while the feature is off answers 409 with code MFA_DISABLED, and Reset is
        // not called.
        if (!_mfa.IsEnabled())
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "MFA_DISABLED", "L'autenticazione a due fattori non è attiva");
        _mfa.Reset(userId);
        return NoContent();
    }

    [HttpPost("appman/users/{userId:int}/reset-database-user")]
    public AppManDatabaseUserResetResult ResetAppManDatabaseUser(int userId)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Update);
        return _repo.ResetAppManDatabaseUser(userId);
    }

    /// <summary>
    /// Replies 200 with {ok} carrying the result of SqlAuthService.Authenticate; a wrong password
    /// is reported as ok = false rather than as an error status.
    /// </summary>
    [HttpPost("appman/users/test-connection")]
    public IActionResult TestAppManUserConnection([FromBody] AppManConnectionTestWrite write)
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Update);
        // The repository check on the username comes before the credentials are tried against
        // SqlAuthService.
        _repo.RequireUnprotectedAppManUser(write.Username);
        return Ok(new { ok = _sqlAuth.Authenticate(write.Username, write.Password) });
    }

    /// <summary>
    /// Looked up again from the catalog each time it is read; all documenti endpoints below check
    /// their privilege against this KordApp.
    /// </summary>
    private int DocumentiKordApp => OpzioniCatalog.ResolveArea("documenti").KordApp;

    [HttpGet("documenti/features")]
    public IActionResult DocumentiFeatures()
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Execute);
        return Ok(_repo.LoadDocumentiFeatures());
    }

    [HttpGet("documenti/tipi-documento/{id:int}/notifiche/altri")]
    public IActionResult LoadDocumentTypeAltri(int id)
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Execute);
        // The version of the recipients list is published before the list itself is loaded and
        // returned.
        DataVersionHttp.PublishVersion(this, _repo.DocumentTypeAltriRecipientsVersion(id));
        return Ok(_repo.LoadDocumentTypeAltriRecipients(id));
    }

    [HttpPost("documenti/tipi-documento/{id:int}/notifiche/altri")]
    public IActionResult SaveDocumentTypeAltri(int id, [FromBody] List<Evento.NotificaAltroRecipient> recipients)
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Update);
        // A null body is saved as an empty recipient list. The client's sent version goes with the
        // write, and the version the save returns is published; the response carries only the
        // resulting notifyOthers flag.
        var saved = _repo.SaveDocumentTypeAltriRecipients(id, recipients ?? new List<Evento.NotificaAltroRecipient>(), DataVersionHttp.SentVersion(this));
        DataVersionHttp.PublishVersion(this, saved.Version);
        return Ok(new { notifyOthers = saved.NotifyOthers });
    }

    [HttpGet("documenti/notifiche/dipendenti")]
    public IActionResult DocumentiNotificaDipendenti()
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Execute);
        return Ok(_repo.FindDocumentiNotificaDipendenti());
    }

    [HttpGet("documenti/notifiche/contatti")]
    public IActionResult DocumentiNotificaContatti()
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Execute);
        return Ok(_repo.FindDocumentiNotificaContatti());
    }

    [HttpGet("documenti/liste-distribuzione/personale-chiuso")]
    public IActionResult ListClosedDistributionEmployees()
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Execute);
        return Ok(new { employees = _repo.ListClosedDistributionEmployees() });
    }

    /// <summary>
    /// Needs Delete and replies with {removed} holding the repository's count.
    /// </summary>
    [HttpDelete("documenti/liste-distribuzione/personale-chiuso")]
    public IActionResult RemoveClosedDistributionEmployees()
    {
        CurrentUser.Require(_current.PrivsForKordApp(DocumentiKordApp), Perm.Delete);
        return Ok(new { removed = _repo.RemoveClosedDistributionEmployees() });
    }

    /// <summary>
    /// The {areaKey} route lets any area that owns a "riferimenti" section reuse these reference
    /// endpoints; RequireCommonSection gives a 404 for any other area.
    /// </summary>
    [HttpGet("{areaKey}/riferimenti/{referenceTypeId:int}/selections")]
    public OpzioniReferenceSelections LoadReferenceSelections(string areaKey, int referenceTypeId, [FromQuery] int sourceKordApp, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        // The module is the section's ScopeValue unless the caller asks for one CommonModuleKord
        // accepts. The version is read first, then the selections, and the version is published
        // last.
        var effectiveModuleKordApp = CommonModuleKord(area, "riferimenti", moduleKordApp);
        var version = _repo.ReferenceSelectionsVersion(effectiveModuleKordApp, sourceKordApp, referenceTypeId);
        var selections = _repo.LoadReferenceSelections(effectiveModuleKordApp, sourceKordApp, referenceTypeId);
        DataVersionHttp.PublishVersion(this, version);
        return selections;
    }

    [HttpGet("{areaKey}/riferimenti/selections/new")]
    public OpzioniReferenceSelections LoadNewReferenceSelections(string areaKey, [FromQuery] int sourceKordApp, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadReferenceSelectionCandidates(CommonModuleKord(area, "riferimenti", moduleKordApp), sourceKordApp);
    }

    /// <summary>
    /// The four reserve-id endpoints only check that the area owns the named section and that the
    /// caller has Insert, then return the repository's id as {id}.
    /// </summary>
    [HttpPost("{areaKey}/riferimenti/reserve-id")]
    public IActionResult ReserveReferenceTypeId(string areaKey)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Insert);
        return Ok(new { id = _repo.ReserveReferenceTypeId() });
    }

    [HttpPost("{areaKey}/riferimenti-campi/reserve-id")]
    public IActionResult ReserveReferenceCdataId(string areaKey)
    {
        var area = RequireCommonSection(areaKey, "riferimenti-campi");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Insert);
        return Ok(new { id = _repo.ReserveReferenceCdataId() });
    }

    [HttpPost("{areaKey}/dati-sezioni/reserve-id")]
    public IActionResult ReserveCustomDataSectionId(string areaKey)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Insert);
        return Ok(new { id = _repo.ReserveCustomDataSectionId() });
    }

    [HttpPost("{areaKey}/dati-campi/reserve-id")]
    public IActionResult ReserveCustomDataFieldId(string areaKey)
    {
        var area = RequireCommonSection(areaKey, "dati-campi");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Insert);
        return Ok(new { id = _repo.ReserveCustomDataFieldId() });
    }

    [HttpPut("{areaKey}/riferimenti/{referenceTypeId:int}/selections")]
    public IActionResult SaveReferenceSelections(string areaKey, int referenceTypeId, [FromQuery] int sourceKordApp, [FromBody] OpzioniReferenceSelectionWrite write, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        // The save receives the client's sent version, and the version it returns is published in
        // the same response, which has no body.
        DataVersionHttp.PublishVersion(this, _repo.SaveReferenceSelections(CommonModuleKord(area, "riferimenti", moduleKordApp), sourceKordApp, referenceTypeId, write, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpGet("{areaKey}/riferimenti/revision")]
    public OpzioniReferenceRevision LoadReferenceRevision(string areaKey, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadReferenceRevision(CommonModuleKord(area, "riferimenti", moduleKordApp));
    }

    [HttpPut("{areaKey}/riferimenti/revision")]
    public IActionResult SaveReferenceRevision(string areaKey, [FromBody] OpzioniReferenceRevision write, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "riferimenti");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        _repo.SaveReferenceRevision(CommonModuleKord(area, "riferimenti", moduleKordApp), write.Enabled);
        return NoContent();
    }

    [HttpGet("{areaKey}/dati-sezioni/{sectionId:int}/types")]
    public OpzioniCustomDataTypes LoadCustomDataTypes(string areaKey, int sectionId, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        var effectiveModuleKordApp = CommonModuleKord(area, "dati-sezioni", moduleKordApp);
        var version = _repo.CustomDataTypesVersion(effectiveModuleKordApp, sectionId);
        var selections = _repo.LoadCustomDataTypes(effectiveModuleKordApp, sectionId);
        DataVersionHttp.PublishVersion(this, version);
        return selections;
    }

    [HttpGet("{areaKey}/dati-sezioni/types/new")]
    public OpzioniCustomDataTypes LoadNewCustomDataTypes(string areaKey, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadCustomDataTypeCandidates(CommonModuleKord(area, "dati-sezioni", moduleKordApp));
    }

    [HttpPut("{areaKey}/dati-sezioni/{sectionId:int}/types")]
    public IActionResult SaveCustomDataTypes(string areaKey, int sectionId, [FromBody] OpzioniCustomDataTypesWrite write, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        DataVersionHttp.PublishVersion(this, _repo.SaveCustomDataTypes(CommonModuleKord(area, "dati-sezioni", moduleKordApp), sectionId, write, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    /// <summary>
    /// The permissions version is keyed on sectionId alone, while the permissions themselves are
    /// loaded for the effective module as well.
    /// </summary>
    [HttpGet("{areaKey}/dati-sezioni/{sectionId:int}/permissions")]
    public IReadOnlyList<OpzioniSectionPermission> LoadSectionPermissions(string areaKey, int sectionId, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        var version = _repo.SectionPermissionsVersion(sectionId);
        var permissions = _repo.LoadSectionPermissions(CommonModuleKord(area, "dati-sezioni", moduleKordApp), sectionId);
        DataVersionHttp.PublishVersion(this, version);
        return permissions;
    }

    [HttpPut("{areaKey}/dati-sezioni/{sectionId:int}/permissions")]
    public IActionResult SaveSectionPermissions(string areaKey, int sectionId, [FromBody] OpzioniSectionPermissionsWrite write, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        DataVersionHttp.PublishVersion(this, _repo.SaveSectionPermissions(CommonModuleKord(area, "dati-sezioni", moduleKordApp), sectionId, write, DataVersionHttp.SentVersion(this)));
        return NoContent();
    }

    [HttpGet("{areaKey}/dati-sezioni/revision")]
    public OpzioniReferenceRevision LoadCustomDataRevision(string areaKey, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Execute);
        return _repo.LoadCustomDataRevision(CommonModuleKord(area, "dati-sezioni", moduleKordApp));
    }

    [HttpPut("{areaKey}/dati-sezioni/revision")]
    public IActionResult SaveCustomDataRevision(string areaKey, [FromBody] OpzioniReferenceRevision write, [FromQuery] int? moduleKordApp = null)
    {
        var area = RequireCommonSection(areaKey, "dati-sezioni");
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        _repo.SaveCustomDataRevision(CommonModuleKord(area, "dati-sezioni", moduleKordApp), write.Enabled);
        return NoContent();
    }

    /// <summary>
    /// Generic row insert. The repository receives the raw JSON values and whether the catalog says
    /// this section uses a reserved insert key, and the reply echoes the stored values.
    /// </summary>
    [HttpPost("{areaKey}/{sectionKey}")]
    public IActionResult Insert(string areaKey, string sectionKey, [FromBody] Dictionary<string, System.Text.Json.JsonElement> values, [FromQuery] bool showHidden = false)
    {
        var (area, section) = Resolve(areaKey, sectionKey, showHidden);
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Insert);
        // appman users cannot be inserted here; the validation error on ID_UTENTE directs the
        // client to the create-personnel or use-existing-personnel flows.
        if (area.Key == "appman" && section.Key == "utenti")
        {
            throw ApiException.Validation("ID_UTENTE", "Usare Aggiungi > Crea personale oppure Usa personale esistente");
        }
        // Shared external entries are validated with a null key, since no row exists yet. This
        // happens before the Special check, so the validation still runs for a Special section,
        // which is then refused.
        if (area.Key == "appman" && section.Key == "esterne-condivise")
        {
            _repo.ValidateAppManSharedExternal(values, null);
        }
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        return Ok(new { values = _repo.Insert(section, values, OpzioniCatalog.UsesReservedInsertKey(section)) });
    }

    /// <summary>
    /// Checks a batch of pending operations without saving them. Special sections get a 404 before
    /// any privilege is examined.
    /// </summary>
    [HttpPost("{areaKey}/{sectionKey}/validate")]
    public IActionResult Validate(string areaKey, string sectionKey, [FromBody] OpzioniValidationRequest request, [FromQuery] bool showHidden = false)
    {
        var (area, section) = Resolve(areaKey, sectionKey, showHidden);
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        // A null Operations list is treated as empty. Each operation is checked against the
        // privilege for its kind, so a batch mixing an insert and a delete needs both Insert and
        // Delete.
        foreach (var operation in request.Operations ?? Array.Empty<OpzioniValidationOperation>())
        {
            // Kind is compared case-insensitively, so "Update" and "UPDATE" both map to
            // Perm.Update. Any other value fails the whole request with a validation error on
            // "kind" before the repository sees it.
            var required = operation.Kind.ToLowerInvariant() switch
            {
                "insert" => Perm.Insert,
                "update" => Perm.Update,
                "delete" => Perm.Delete,
                _ => throw ApiException.Validation("kind", "Tipo operazione non valido")
            };
            CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), required);
        }
        // Only one validator runs per request: the first matching key test picks it, and anything
        // unmatched goes to the generic Validate with the caller's CodUtente.
        if (area.Key == "appman" && section.Key == "privilegi")
        {
            _repo.ValidateAppManPrivileges(request);
        }
        else if (area.Key == "appman" && section.Key == "calendar-utenti")
        {
            _repo.ValidateAppManCalendarPermissions(request);
        }
        else if (area.Key == "clifor" && section.Key == "ruoli")
        {
            _repo.ValidateCliforRoles(request);
        }
        else if (area.Key == "personale" && section.Key == "ruoli")
        {
            _repo.ValidatePersonaleRoles(request);
        }
        else if (area.Key == "eventi" && OpzioniRepository.IsEventMatrixSection(section.Key))
        {
            _repo.ValidateEventMatrix(section.Key, request);
        }
        else if (area.Key == "infrastrutture" && section.Key == "checklist-cespiti")
        {
            _repo.ValidateInfrastructureChecklistMatrix(request);
        }
        else
        {
            _repo.Validate(section, request, _current.RequireUser().CodUtente);
        }
        return NoContent();
    }

    /// <summary>
    /// Generic row update. The order of branches matches Load: the singleton and project parameter
    /// saves return before the Special check, and the remaining writes are dispatched by key. The
    /// reply is 204 unless the generic update reports a renamed login.
    /// </summary>
    [HttpPut("{areaKey}/{sectionKey}")]
    public IActionResult Update(string areaKey, string sectionKey, [FromBody] OpzioniWrite write, [FromQuery] bool showHidden = false)
    {
        var (area, section) = Resolve(areaKey, sectionKey, showHidden);
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Update);
        // Same pattern as in Load: area "generali" and section key either "parametri-generali" or
        // "addin".
        if (area.Key == "generali" && section.Key is "parametri-generali" or "addin")
        {
            _repo.UpdateGeneralSingleton(section.Key, write);
            return NoContent();
        }
        if (area.Key == "progetti" && section.Key == "parametri")
        {
            RequireProjectParametersAdministrator();
            _repo.UpdateProjectParameters(write);
            return NoContent();
        }
        // As in Load, this only adds the administrator check and then falls through to the generic
        // Update at the end.
        if (area.Key == "eventi" && section.Key == "parametri")
        {
            RequireEventParametersAdministrator();
        }
        // Documents parameters need TipoUtente 2 on writes, with their own message, checked before
        // the Special test.
        if (area.Key == "documenti" && section.Key == "parametri" && _current.RequireUser().TipoUtente != 2)
        {
            throw ApiException.Forbidden("I parametri documenti sono riservati all'amministratore");
        }
        // Sections handled above this line, namely the general singletons and project parameters,
        // are saved even when marked Special.
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        // Folder assignment is only validated here; since this is a separate if, qapp-web and
        // elementi-menu rows are then saved by the final else.
        if (area.Key == "appman" && section.Key is "qapp-web" or "elementi-menu")
        {
            _repo.ValidateAppManFolderAssignment(section.Key, write);
        }
        if (area.Key == "appman" && section.Key == "privilegi")
        {
            _repo.UpdateAppManPrivilege(write);
        }
        else if (area.Key == "appman" && section.Key == "calendar-utenti")
        {
            _repo.UpdateAppManCalendarPermission(write);
        }
        else if (area.Key == "appman" && section.Key == "esterne-condivise")
        {
            // Validation gets the existing row key so the row can be matched against itself. The
            // update is then written with a null CodUtente, unlike the generic branch below.
            _repo.ValidateAppManSharedExternal(write.Values, write.Key);
            _repo.Update(section, write, null);
        }
        else if (area.Key == "clifor" && section.Key == "ruoli")
        {
            _repo.UpdateCliforRole(write);
        }
        else if (area.Key == "personale" && section.Key == "ruoli")
        {
            _repo.UpdatePersonaleRole(write);
        }
        else if (area.Key == "eventi" && section.Key is "ruoli-classi" or "ruoli-ambiti")
        {
            _repo.UpdateEventRole(section.Key, write);
        }
        else if (area.Key == "eventi" && section.Key is "esiti-classi" or "esiti-checklist-classi" or "ambiti-classi" or "stati-pubblici-classi")
        {
            _repo.UpdateEventAssignmentMatrix(section.Key, write);
        }
        else if (area.Key == "infrastrutture" && section.Key == "checklist-cespiti")
        {
            _repo.UpdateInfrastructureChecklistMatrix(write);
        }
        else if (area.Key == "infrastrutture" && section.Key == "parametri")
        {
            _repo.UpdateInfrastructureParameters(write);
        }
        else
        {
            // A non-null result is returned as a 200 body so the client learns the new login;
            // otherwise the response is 204.
            var renamedLogin = _repo.Update(section, write, _current.RequireUser().CodUtente);
            if (renamedLogin is not null)
            {
                return Ok(renamedLogin);
            }
        }
        return NoContent();
    }

    /// <summary>
    /// Both administrator checks treat TipoUtente 2 as administrator and differ only in the
    /// Forbidden message.
    /// </summary>
    private void RequireProjectParametersAdministrator()
    {
        if (_current.RequireUser().TipoUtente != 2)
        {
            throw ApiException.Forbidden("I parametri progetti sono riservati all'amministratore");
        }
    }

    private void RequireEventParametersAdministrator()
    {
        if (_current.RequireUser().TipoUtente != 2)
        {
            throw ApiException.Forbidden("I parametri eventi sono riservati all'amministratore");
        }
    }

    /// <summary>
    /// Returns the repository's impact report for deleting the row named in the body. Delete is
    /// required, but no Special check is made, and hidden classes are never applied because
    /// showHidden is not passed.
    /// </summary>
    [HttpPost("{areaKey}/{sectionKey}/delete-impact")]
    public CustomDataDeleteImpact DeleteImpact(string areaKey, string sectionKey, [FromBody] OpzioniWrite write)
    {
        var (area, section) = Resolve(areaKey, sectionKey);
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Delete);
        return _repo.CustomDataDeleteImpact(section, write);
    }

    /// <summary>
    /// Row delete. The body names the row. Special sections are refused, appman users, shared
    /// externals, menu folders, qapp-web and reference types have dedicated deletes, and everything
    /// else goes to the generic Delete.
    /// </summary>
    [HttpDelete("{areaKey}/{sectionKey}")]
    public async Task<IActionResult> Delete(string areaKey, string sectionKey, [FromBody] OpzioniWrite write, CancellationToken ct, [FromQuery] bool showHidden = false)
    {
        var (area, section) = Resolve(areaKey, sectionKey, showHidden);
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Delete);
        if (area.Key == "eventi" && section.Key == "parametri")
        {
            RequireEventParametersAdministrator();
        }
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        // The caller's Id is passed along with the user row being deleted.
        if (area.Key == "appman" && section.Key == "utenti")
        {
            _repo.DeleteAppManUser(section, write, _current.RequireUser().Id);
        }
        else if (area.Key == "appman" && section.Key == "esterne-condivise")
        {
            _repo.DeleteAppManSharedExternal(section, write);
        }
        else if (area.Key == "appman" && section.Key == "cartelle-menu")
        {
            _repo.DeleteAppManMenuFolder(section, write);
        }
        else if (area.Key == "appman" && section.Key == "qapp-web")
        {
            // The QApp row is prepared first and its data is used for both the ping and the
            // self-deletion request.
            var prepared = _repo.PrepareAppManQAppDelete(section, write);
            var ping = await _qappDeletion.PingAsync(prepared, ct);
            if (ping.Ok)
            {
                // A reachable QApp is asked to delete itself. A non-null string returned by that
                // request is its refusal reason and becomes a validation error on "qapp"; null
                // means the request went through.
                if (await _qappDeletion.RequestSelfDeletionAsync(prepared, _current.RequireUser().Id, ct) is { } reason)
                    throw ApiException.Validation("qapp", reason);
            }
            else
            {
                // Unreachable QApp: without AllowPartialDelete in the body the call answers 409
                // and CascadeDeleteAppManQApp is never called; with it set, only the Syrilio-side
                // data is removed by id and description.
                RequireConfirmedPartialDelete(write.AllowPartialDelete);
                _repo.CascadeDeleteAppManQApp(prepared.Id, prepared.Description);
            }
        }
        else if (section.Table == "EVA_REFERENCE_TYPES")
        {
            // Same rule as in Load: a reference type section must carry a module in ScopeValue,
            // otherwise 404.
            var moduleKordApp = section.ScopeValue ?? throw ApiException.NotFound("Configurazione riferimenti non disponibile");
            _repo.DeleteReferenceType(section, moduleKordApp, write);
        }
        else
        {
            _repo.Delete(section, write);
        }
        return NoContent();
    }

    /// <summary>
    /// Throws a 409 Conflict asking the user to confirm a partial delete unless the flag is true;
    /// for true it returns and the caller goes on.
    /// </summary>
    internal static void RequireConfirmedPartialDelete(bool allowPartialDelete)
    {
        if (!allowPartialDelete)
        {
            throw ApiException.Conflict("La QApp non risponde più. Confermare l'eliminazione parziale dei soli dati in Syrilio.");
        }
    }

    /// <summary>
    /// Deletes every row of a generic section and replies with {deleted}. It applies the same
    /// eventi/parametri administrator check and Special refusal as Delete, but never uses hidden
    /// classes.
    /// </summary>
    [HttpDelete("{areaKey}/{sectionKey}/all")]
    public IActionResult DeleteAll(string areaKey, string sectionKey)
    {
        var (area, section) = Resolve(areaKey, sectionKey);
        CurrentUser.Require(_current.PrivsForKordApp(area.KordApp), Perm.Delete);
        if (area.Key == "eventi" && section.Key == "parametri")
        {
            RequireEventParametersAdministrator();
        }
        if (section.Special)
        {
            throw ApiException.NotFound("Questa sezione usa un editor dedicato");
        }
        return Ok(new { deleted = _repo.DeleteAll(section) });
    }

    /// <summary>
    /// Reading only the total needs Delete, the same privilege as clearing the log below; the total
    /// is the count shown before clearing.
    /// </summary>
    [HttpGet("appman/log-accessi/total")]
    public object AppManAccessLogTotal()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Delete);
        return new { total = _repo.CountAppManAccessLog() };
    }

    [HttpDelete("appman/log-accessi")]
    public object ClearAppManAccessLog()
    {
        CurrentUser.Require(_current.PrivsForKordApp(OpzioniCatalog.ResolveArea("appman").KordApp), Perm.Delete);
        return new { deleted = _repo.DeleteAllAppManAccessLog() };
    }

    /// <summary>
    /// The single place where catalog lookup failures become 404 "Sezione opzioni non trovata"; a
    /// KeyNotFoundException from either the area or the section lookup is mapped the same way.
    /// </summary>
    internal static (OpzioniCatalog.Area Area, OpzioniCatalog.Section Section) Resolve(string areaKey, string sectionKey, bool showHidden = false)
    {
        try
        {
            var area = OpzioniCatalog.ResolveArea(areaKey);
            var section = OpzioniCatalog.ResolveSection(area, sectionKey);
            // The hidden-classes variant replaces the catalog section only when showHidden is
            // true; the returned area is always the resolved one.
            return (area, showHidden ? OpzioniCatalog.WithHiddenClasses(section) : section);
        }
        catch (KeyNotFoundException)
        {
            throw ApiException.NotFound("Sezione opzioni non trovata");
        }
    }

    /// <summary>
    /// Confirms that the area has the given section but returns just the area; the section
    /// definition is read again by CommonModuleKord when needed.
    /// </summary>
    private static OpzioniCatalog.Area RequireCommonSection(string areaKey, string sectionKey)
    {
        try
        {
            var area = OpzioniCatalog.ResolveArea(areaKey);
            OpzioniCatalog.ResolveSection(area, sectionKey);
            return area;
        }
        catch (KeyNotFoundException)
        {
            throw ApiException.NotFound("Sezione opzioni non trovata");
        }
    }

    /// <summary>
    /// Picks the module KordApp used by the shared reference and custom data endpoints. Every
    /// caller first passes the same section key to RequireCommonSection, so this lookup resolves.
    /// </summary>
    private static int CommonModuleKord(OpzioniCatalog.Area area, string sectionKey, int? requested = null)
    {
        // A section without ScopeValue has no fixed module, and the request gets a 404.
        var fixedModule = OpzioniCatalog.ResolveSection(area, sectionKey).ScopeValue ?? throw ApiException.NotFound("Configurazione comune non disponibile per il modulo");
        // With ScopeValue 10, a request for null or 10 returns 10; a request for 23 returns 23
        // only in infrastrutture; any other, such as 11, raises the validation error on
        // moduleKordApp.
        if (requested is null || requested == fixedModule)
        {
            return fixedModule;
        }
        if (area.Key == "infrastrutture" && requested == 23)
        {
            return 23;
        }
        throw ApiException.Validation("moduleKordApp", "Modulo configurazione comune non valido");
    }
}
