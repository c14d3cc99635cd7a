/*
 * Pure rules over flags and ids computed elsewhere, returning decisions without touching state.
 * Visibility and opening are plain ORs of their flags. Edit, delete and duplicate also need the
 * matching privilege and a record that is neither locked nor a template. The records below compose
 * maintenance capabilities, pick the first blocking delete dependency and list visible tabs in a
 * fixed order.
 */
namespace Syrilio.AltreAnagrafiche;

/// <summary>Regole pure del legacy AltreAnagrafiche estratte per test diretti.</summary>
public static class AltreAnagrafichePolicy
{
    /// <summary>
    /// Any single flag is enough; with all five false the tree stays hidden.
    /// </summary>
    public static bool CanSeeTree(bool pers1, bool pers2, bool v, bool referente, bool responsabile)
        => pers1 || pers2 || v || referente || responsabile;

    public static bool CanOpen(bool pers1, bool o, bool referente, bool responsabile)
        => pers1 || o || referente || responsabile;

    /// <summary>
    /// Locked and template records are never editable whatever pers1 or m say; the privilege is
    /// needed together with one of those two. CanDelete has the same shape with the delete
    /// privilege.
    /// </summary>
    public static bool CanEdit(bool updatePrivilege, bool pers1, bool m, bool locked, bool template)
        => updatePrivilege && !locked && !template && (pers1 || m);

    public static bool CanDelete(bool deletePrivilege, bool pers1, bool m, bool locked, bool template)
        => deletePrivilege && !locked && !template && (pers1 || m);

    /// <summary>
    /// Checks lockedRoot rather than the record's own lock, and needs canAdmin instead of pers1 or
    /// m.
    /// </summary>
    public static bool CanDuplicate(bool insertPrivilege, bool canAdmin, bool lockedRoot, bool template)
        => insertPrivilege && canAdmin && !lockedRoot && !template;

    /// <summary>
    /// Roles are assigned by a user with admin rights on the record (pers1 or the A flag), and
    /// never while the record is locked.
    /// </summary>
    public static bool CanAssegnaRuoli(bool canAdmin, bool locked)
        => canAdmin && !locked;

    /// <summary>
    /// Copying the roles from the parent needs pers1 and a parent record (a positive id).
    /// </summary>
    public static bool CanCopiaRuoli(bool pers1, int? parentId)
        => pers1 && parentId is > 0;

    /// <summary>
    /// With a requested type only an exact match counts; without one any value below 3 qualifies,
    /// so 2 gives true and 3 gives false.
    /// </summary>
    public static bool InTipoCespiteMode(int tipoCespite, int? requestedTipoCespite)
        => requestedTipoCespite is { } requested ? tipoCespite == requested : tipoCespite < 3;

    /// <summary>
    /// Shifts sub-keys 99..105 down by 96 into 3..9, the same range IsSingleTipoCespite accepts: 99
    /// gives 3 and 105 gives 9, anything else or null gives null.
    /// </summary>
    public static int? TipoCespiteFromSubKord(int? subKord)
        => subKord is >= 99 and <= 105 ? subKord.Value - 96 : null;

    public static bool IsTipoCespite(int tipoCespite) => tipoCespite is >= 1 and <= 9;

    public static bool IsSingleTipoCespite(int tipoCespite) => tipoCespite is >= 3 and <= 9;

    /// <summary>
    /// Target-typed new builds the record. CanEditValori needs both assetCanEdit and altrePers3,
    /// and CanCreateStraordinario needs update and insert rights with assetState below 9, so state
    /// 9 blocks it.
    /// </summary>
    public static MaintenanceCapabilities MaintenanceCapabilities(
        bool assetCanEdit,
        int assetState,
        bool altrePers3,
        bool interventiExecute,
        bool interventiInsert,
        bool interventiUpdate,
        bool interventiDelete,
        bool canManageProgramIntervento = false)
        => new(
            assetCanEdit,
            assetCanEdit && altrePers3,
            interventiExecute,
            assetState < 9 && interventiUpdate && interventiInsert,
            interventiUpdate,
            interventiUpdate && interventiDelete,
            canManageProgramIntervento);
}

public sealed record MaintenanceCapabilities(
    bool CanEditProgramma,
    bool CanEditValori,
    bool CanOpenIntervento,
    bool CanCreateStraordinario,
    bool CanUpdateIntervento,
    bool CanDeleteIntervento,
    bool CanManageProgramIntervento = false);

/// <summary>Dipendenze che bloccano l'eliminazione dell'altra anagrafica (ordine legacy).</summary>
public sealed record AltraAnagraficaDeleteDependencies(
    bool HasInterventions,
    bool HasLinks,
    bool HasChildren,
    bool UsedInMaterialChecklist,
    bool HasHiddenLinks = false)
{
    /// <summary>
    /// Returns only the first message in fixed order, so a record with both interventions and links
    /// reports the interventions; null means nothing blocks deletion.
    /// </summary>
    public string? BlockingMessage()
    {
        if (HasInterventions) return "Non è possibile eliminare l'altra anagrafica: esistono interventi collegati.";
        if (HasLinks) return Syrilio.Evento.Domain.DeleteBlockMessage.WithHiddenHint(
            "Non è possibile eliminare l'altra anagrafica: eliminare prima i collegamenti esistenti.",
            HasHiddenLinks);
        if (HasChildren) return "Non è possibile eliminare l'altra anagrafica: esistono record figli.";
        if (UsedInMaterialChecklist)
            return "Non è possibile eliminare l'altra anagrafica: è utilizzata in una checklist materiali.";
        return null;
    }
}

/// <summary>Flag delle linguette del legacy.</summary>
public sealed record AltreAnagraficheTabFlags(
    bool ShowItems,
    bool ShowMemorandums,
    bool ShowUsers,
    bool ShowDocuments,
    bool ShowMaintainance,
    bool ShowCustomData,
    bool ShowReferences,
    bool HasProgram,
    bool ShowLinks)
{
    /// <summary>Posizioni fisse del legacy; le hidden non consumano una posizione successiva.</summary>
    public IReadOnlyList<string> VisibleTabs()
    {
        // generale is always first, so the list is never empty.
        var tabs = new List<string> { "generale" };
        if (ShowReferences) tabs.Add("riferimenti");
        if (ShowCustomData) tabs.Add("dati-personalizzati");
        if (ShowItems) tabs.Add("articoli");
        if (ShowMemorandums) tabs.Add("promemoria");
        if (ShowUsers) tabs.Add("utilizzatori");
        if (ShowDocuments) tabs.Add("documenti");
        // With only HasProgram and ShowLinks set, the result is generale, interventi,
        // collegamenti.
        if (ShowMaintainance || HasProgram) tabs.Add("interventi");
        if (ShowLinks) tabs.Add("collegamenti");
        return tabs;
    }
}
