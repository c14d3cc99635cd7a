using Dapper;

namespace Syrilio.Common.Visibility;

/// <summary>
/// The user scope passed to the visibility-filtered procs. Dapper binds
/// <c>@idUtente</c>/<c>@idDipendente</c> to any proc declaring those parameters.
/// <para>
/// <c>clifor_pers1</c>/<c>personale_pers1</c> follow the old int encoding: 1 ⇒ may view all,
/// otherwise 2. <c>vis_globale</c> is 2 for a scope-based user, otherwise 1.
/// </para>
/// <para>
/// The admin bypass flags (<c>eventi_admin</c>/<c>progetti_admin</c>/<c>documenti_admin</c>/<c>cespiti_admin</c>)
/// and the <c>cespiti_pers1</c>/<c>cespiti_pers2</c> flags are passed as 1/0.
/// </para>
/// </summary>
public sealed record VisibilityContext(int IdUtente, int IdDipendente,
    bool CliforPers1, bool PersonalePers1, bool ScopeBased,
    bool EventiAdmin, bool ProgettiAdmin, bool DocumentiAdmin, bool CespitiAdmin,
    bool CespitiPers1 = false, bool CespitiPers2 = false)
{
    /// <summary>SQL reading the tenant's scope-based visibility gate.</summary>
    public const string ScopeFlagSql = "SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1";
    /// <summary>SQL resolving <c>ID_DIPENDENTE</c> from the internal user id.</summary>
    public const string ResolveDipSql =
        "SELECT ID_DIPENDENTE FROM V_UTENTI_DIPENDENTI WHERE ID_UTENTE = @idUtente";

    /// <summary>
    /// Column names match the procs' parameter names. The pers1 flags and vis_globale use 1/2 (e.g.
    /// CliforPers1 true gives 1, false gives 2), while admin and cespiti flags use 1/0. The same
    /// values are also bound under the names the ModuleVisibility rules read (@pers1Clifor, @idDip...).
    /// </summary>
    public object Parameters() => new
    {
        idUtente = IdUtente,
        idDipendente = IdDipendente,
        clifor_pers1 = CliforPers1 ? 1 : 2,
        personale_pers1 = PersonalePers1 ? 1 : 2,
        vis_globale = ScopeBased ? 2 : 1,
        eventi_admin = EventiAdmin ? 1 : 0,
        progetti_admin = ProgettiAdmin ? 1 : 0,
        documenti_admin = DocumentiAdmin ? 1 : 0,
        cespiti_admin = CespitiAdmin ? 1 : 0,
        cespiti_pers1 = CespitiPers1 ? 1 : 0,
        cespiti_pers2 = CespitiPers2 ? 1 : 0,
        idDip = IdDipendente, pers1Clifor = CliforPers1 ? 1 : 2, pers1Personale = PersonalePers1 ? 1 : 2,
        ambitoVis = ScopeBased ? 2 : 1, tutti = EventiAdmin ? 1 : 0, tuttiPrg = ProgettiAdmin ? 1 : 0, docAdmin = DocumentiAdmin ? 1 : 0,
        cesAdmin = CespitiAdmin ? 1 : 0,
    };

    /// <summary>
    /// Use this for procs that take their own arguments as well as the user scope.
    /// </summary>
    public DynamicParameters ParametersWith(object extra)
    {
        // The scope values go in first, as a template built from Parameters().
        var p = new DynamicParameters(Parameters());
        // The extra object's properties are added next to the scope values, so its names should
        // not reuse scope parameter names.
        p.AddDynamicParams(extra);
        return p;
    }
}
