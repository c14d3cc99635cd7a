using System.Text.RegularExpressions;

namespace Syrilio.Evento.Domain;

/// <summary>
/// EXECUTE/PERS1 plus per-class role/hidden predicates used by the events family,
/// as SQL fragments and CASE probes.
/// </summary>
public static class EventoClassVisibility
{
    public const int KordEventi = 14;
    private static readonly Regex ClassIdExpr =
        new(@"^(@[A-Za-z_][A-Za-z0-9_]*|[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?)\z",
            RegexOptions.CultureInvariant);
    private static readonly Regex ParamName =
        new(@"^@[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.CultureInvariant);

    private static string CheckedClassId(string? expr) =>
        expr is not null && ClassIdExpr.IsMatch(expr)
            ? expr
            : throw new ArgumentException("Not a bound parameter or column reference: '" + expr + "'.", nameof(expr));

    private static string CheckedParam(string? param) =>
        param is not null && ParamName.IsMatch(param)
            ? param
            : throw new ArgumentException("Not a bound parameter: '" + param + "'.", nameof(param));

    // EXECUTE/PERS1 — NGT_PRIVILEGI joined to NGT_APPLICAZIONI on KORD_APP = 14.

    public static string ExecuteEventi(string userParam) =>
        "EXISTS (SELECT 1 FROM NGT_PRIVILEGI NP INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NP.ID_APPLICAZIONE "
        + $"WHERE NP.ID_UTENTE = {CheckedParam(userParam)} AND NA.KORD_APP = {KordEventi} AND NP.PRIV_EXECUTE = 'Y')";

    public static string Pers1Eventi(string userParam) =>
        "EXISTS (SELECT 1 FROM NGT_PRIVILEGI NP INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NP.ID_APPLICAZIONE "
        + $"WHERE NP.ID_UTENTE = {CheckedParam(userParam)} AND NA.KORD_APP = {KordEventi} AND NP.PRIV_PERS1 = 'Y')";

    /// <summary>True when the user has any event-class role on the class.</summary>
    public static string AnyRoleOnClass(string classIdExpr, string userParam)
    {
        // Validated for its throw; the checked value equals the input, so the raw one is spliced
        // below.
        CheckedClassId(classIdExpr);
        const string anyRole =
            "ERE.IMMISSIONE='Y' OR ERE.ANALISI='Y' OR ERE.DISPOSIZIONI='Y' OR ERE.COSTI='Y' OR ERE.CHIUSURA='Y' " +
            "OR ERE.MESSAGGIO='Y' OR ERE.VISIBILITA='Y' OR ERE.DOCUMENTI='Y'";
        return $"EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO ERE WHERE ERE.ID_CLASSE = {classIdExpr} " +
               $"AND ERE.ID_UTENTE = {CheckedParam(userParam)} AND ({anyRole}))";
    }

    /// <summary>
    /// Modello pickers rely on this: only IMMISSIONE grants the class, not the other roles.
    /// </summary>
    public static string ImmissioneOnClass(string classIdExpr, string userParam) =>
        $"EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO ERE WHERE ERE.ID_CLASSE = {CheckedClassId(classIdExpr)} " +
        $"AND ERE.ID_UTENTE = {CheckedParam(userParam)} AND ERE.IMMISSIONE = 'Y')";

    /// <summary>True when the role row is absent or RESTRICT_OPEN is 'N'; false when the user has RESTRICT_OPEN=Y.</summary>
    public static string NotRestrictOpen(string classIdExpr, string userParam) =>
        "ISNULL((SELECT ERE.RESTRICT_OPEN FROM EVA_RUOLI_EVENTO ERE "
        + $"WHERE ERE.ID_CLASSE = {CheckedClassId(classIdExpr)} AND ERE.ID_UTENTE = {CheckedParam(userParam)}), 'N') = 'N'";

    /// <summary>
    /// Eventi list/detail visibility rule:
    /// EXECUTE AND RESTRICT_OPEN=false AND (any role OR PERS1).
    /// </summary>
    public static string EventiVisibleCondition(string classIdExpr, string userParam) =>
        "(" + ExecuteEventi(userParam) + " AND " + NotRestrictOpen(classIdExpr, userParam) +
        " AND (" + AnyRoleOnClass(classIdExpr, userParam) + " OR " + Pers1Eventi(userParam) + "))";

    /// <summary>
    /// Templates are NOT gated by EXECUTE/RESTRICT_OPEN —
    /// modello picker visibility is IMMISSIONE or PERS1.
    /// </summary>
    public static string ModelliVisibleCondition(string classIdExpr, string userParam) =>
        "(" + ImmissioneOnClass(classIdExpr, userParam) + " OR " + Pers1Eventi(userParam) + ")";

    /// <summary>Bit probe for an event's class — modal opens.</summary>
    public static readonly string EventiClasseVisibleProbe =
        "SELECT CASE WHEN " + EventiVisibleCondition("@idClasse", "@idUtente") + " THEN 1 ELSE 0 END";

    /// <summary>Bit probe for a modello's class — explicit modello reads.</summary>
    public static readonly string ModelliClasseVisibleProbe =
        "SELECT CASE WHEN " + ModelliVisibleCondition("@idClasse", "@idUtente") + " THEN 1 ELSE 0 END";

    /// <summary>Whether the class row exists and is not <see cref="HiddenClass"/>-masked.</summary>
    public static readonly string ClasseExistsNonHiddenProbe =
        "SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO EC WHERE EC.ID_CLASSE = @idClasse AND " +
        HiddenClass.Visible("EC") + ") THEN 1 ELSE 0 END";

    // Modello-by-id: -1 = missing or hidden class, 1 = visible, 0 = no role — via one CASE.
    public static readonly string ModelloByIdClasseVisibilitySql = string.Concat(
        "SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA WHERE ID_TEMPLATE_EVENTO = @id) THEN -1 " +
        "WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA T WHERE T.ID_TEMPLATE_EVENTO = @id " +
        "AND NOT (" + HiddenClass.RowVisible("T") + ")) THEN -1 " +
        "WHEN EXISTS (SELECT 1 FROM EVA_TEMPL_TESTATA T WHERE T.ID_TEMPLATE_EVENTO = @id AND " +
        ModelliVisibleCondition("T.ID_CLASSE", "@idUtente") + ") THEN 1 ELSE 0 END");
}
