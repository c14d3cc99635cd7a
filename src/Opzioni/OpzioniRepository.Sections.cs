/*
 * Routes each named options section to its catalog entry by area and section key, then hands it to
 * the generic Load, Validate and Update members of this partial class. Sections holding per-user
 * rows can be narrowed to active users: a copy of the catalog section gets a replacement filter
 * before loading. Validation and updates always resolve the unfiltered section.
 */
namespace Syrilio.Opzioni;

/// <summary>
/// Sections whose editor is the catalog's own table (link tables, role tables, class matrices and
/// parameter rows): they load, validate and save through the generic section members.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>
    /// Resolves the area first and then the section within it. Most wrappers below call this on
    /// each use, so table, keys, scope and filter come from the catalog.
    /// </summary>
    private static OpzioniCatalog.Section Section(string areaKey, string sectionKey)
        => OpzioniCatalog.ResolveSection(OpzioniCatalog.ResolveArea(areaKey), sectionKey);

    /// <summary>
    /// The record copy replaces, rather than extends, any FilterSql the catalog section had. The
    /// new filter is an EXISTS test against NGT_UTENTI on ID_UTENTE, and ISNULL(U.ATTIVO,'Y')
    /// counts a user with no ATTIVO value as active. Where later wraps this text in parentheses on
    /// alias T, which is why it refers to T.ID_UTENTE.
    /// </summary>
    private static OpzioniCatalog.Section ActiveUsersOnly(OpzioniCatalog.Section section, bool activeOnly)
        => activeOnly
            ? section with { FilterSql = "EXISTS(SELECT 1 FROM NGT_UTENTI U WHERE U.ID_UTENTE=T.ID_UTENTE AND ISNULL(U.ATTIVO,'Y')='Y')" }
            : section;

    /// <summary>
    /// The four per-user loads differ only in area and section key. Each applies the active-user
    /// filter only when activeOnly is true.
    /// </summary>
    public OpzioniData LoadCliforRoles(bool activeOnly) => Load(ActiveUsersOnly(Section("clifor", "ruoli"), activeOnly));
    public OpzioniData LoadPersonaleRoles(bool activeOnly) => Load(ActiveUsersOnly(Section("personale", "ruoli"), activeOnly));
    public OpzioniData LoadAppManPrivileges(bool activeOnly) => Load(ActiveUsersOnly(Section("appman", "privilegi"), activeOnly));
    public OpzioniData LoadAppManCalendarPermissions(bool activeOnly) => Load(ActiveUsersOnly(Section("appman", "calendar-utenti"), activeOnly));
    /// <summary>
    /// These load a section the caller has already resolved, unchanged.
    /// </summary>
    public OpzioniData LoadAppManMenuItems(OpzioniCatalog.Section section) => Load(section);
    public OpzioniData LoadAppManUsers(OpzioniCatalog.Section section) => Load(section);
    public OpzioniData LoadAppManSharedExternal(OpzioniCatalog.Section section) => Load(section);
    /// <summary>
    /// The section is looked up under the eventi area by sectionKey, then filtered to active users
    /// when activeOnly is set.
    /// </summary>
    public OpzioniData LoadEventRoles(string sectionKey, bool activeOnly, bool activeClassesOnly, bool activeAmbitiOnly, int userId)
        => Load(ActiveUsersOnly(Section("eventi", sectionKey), activeOnly));
    public OpzioniData LoadEventAssignmentMatrix(string sectionKey) => Load(Section("eventi", sectionKey));
    public OpzioniData LoadInfrastructureChecklistMatrix() => Load(Section("infrastrutture", "checklist-cespiti"));
    public OpzioniData LoadInfrastructureParameters() => Load(Section("infrastrutture", "parametri"));
    public OpzioniData LoadEventCounters(OpzioniCatalog.Section section, string counterKind) => Load(section);

    /// <summary>
    /// Validation passes an empty current-user code and uses the unfiltered catalog section.
    /// </summary>
    public void ValidateAppManPrivileges(OpzioniValidationRequest request) => Validate(Section("appman", "privilegi"), request, "");
    public void ValidateAppManCalendarPermissions(OpzioniValidationRequest request) => Validate(Section("appman", "calendar-utenti"), request, "");
    public void ValidateCliforRoles(OpzioniValidationRequest request) => Validate(Section("clifor", "ruoli"), request, "");
    public void ValidatePersonaleRoles(OpzioniValidationRequest request) => Validate(Section("personale", "ruoli"), request, "");
    public void ValidateEventMatrix(string sectionKey, OpzioniValidationRequest request) => Validate(Section("eventi", sectionKey), request, "");
    public void ValidateInfrastructureChecklistMatrix(OpzioniValidationRequest request) => Validate(Section("infrastrutture", "checklist-cespiti"), request, "");

    /// <summary>
    /// Updates pass a null current-user code and do not return the renamed-login result of Update.
    /// </summary>
    public void UpdateAppManPrivilege(OpzioniWrite write) => Update(Section("appman", "privilegi"), write, null);
    public void UpdateAppManCalendarPermission(OpzioniWrite write) => Update(Section("appman", "calendar-utenti"), write, null);
    public void UpdateCliforRole(OpzioniWrite write) => Update(Section("clifor", "ruoli"), write, null);
    public void UpdatePersonaleRole(OpzioniWrite write) => Update(Section("personale", "ruoli"), write, null);
    public void UpdateEventRole(string sectionKey, OpzioniWrite write) => Update(Section("eventi", sectionKey), write, null);
    public void UpdateEventAssignmentMatrix(string sectionKey, OpzioniWrite write) => Update(Section("eventi", sectionKey), write, null);
    public void UpdateInfrastructureChecklistMatrix(OpzioniWrite write) => Update(Section("infrastrutture", "checklist-cespiti"), write, null);
    public void UpdateInfrastructureParameters(OpzioniWrite write) => Update(Section("infrastrutture", "parametri"), write, null);
}
