/*
 * Builds SQL predicate fragments that decide which records of a module a user may list, which
 * records a lookup picker offers, and whether a detail may be opened. Modules are keyed by
 * application kord constants. Each Where maps a kord to a predicate on a table alias the caller
 * supplies: it returns an empty string when no filter applies and throws for an unmapped kord.
 * AndWhere turns a non-empty predicate into an appendable " AND (...)" clause. The fragments refer
 * to named parameters such as @idUtente, @userId, @kord and @id, which the caller must bind.
 * RecordOpenRule builds the detail-open queries: a generic privilege check, a Personale check
 * built from the list predicate, and a Clifor check.
 */
using Syrilio.Evento.Domain;
using static Syrilio.Common.Visibility.ModuleVisibility;

namespace Syrilio.Common.Visibility;

/// <summary>
/// Per-module, per-user record visibility, independent of the privilege flags.
/// Each rule reproduces the corresponding `V_*List_Get` join. A module listing
/// must AND its own column onto `Where(...)`, or it hands every row of the
/// module to every user holding the privilege.
/// </summary>
public static class ModuleVisibility
{
    /// <summary>
    /// Both Where switches have an arm for each of these ten kords, so a kord in this list never
    /// reaches their throwing default arm.
    /// </summary>
    public static IReadOnlyList<int> KnownKords { get; } =
        [KordArticoli, KordClifor, KordFunzioni, KordPersonale, KordOrganigrammi, KordDocumenti, KordEventi, KordCespiti, KordProgetti, KordCittadini];

    public static bool IsKnown(int kordApp) => Array.IndexOf((int[])KnownKords, kordApp) >= 0;

    /// <summary>
    /// These values must stay equal to the literals used in RecordLinks.
    /// </summary>
    public const int KordArticoli = 4;
    /// <summary>
    /// RecordLinks uses the literals 4 to 7 for Articolo, Clifor, Funzione and Personale, and
    /// RecordOpenRule's SQL hardcodes 38, 14 and KORD_APP = 5. Changing KordProgetti, KordEventi or
    /// KordClifor here leaves those literals unchanged.
    /// </summary>
    public const int KordClifor = 5;
    public const int KordFunzioni = 6;
    public const int KordPersonale = 7;
    public const int KordOrganigrammi = 8;
    public const int KordDocumenti = 12;
    public const int KordEventi = 14;
    public const int KordCespiti = 22;
    public const int KordProgetti = 38;
    public const int KordCittadini = 46;

    /// <summary>
    /// Enforced rules, with named params.
    /// Params a rule uses: @pers1Clifor @idUtente @pers1Personale @ambitoVis
    /// @docAdmin @cesAdmin @idDip @tuttiPrg. The service binds the vector.
    /// </summary>
    public static string Where(int kordApp, string alias, VisibilityContext ctx) => kordApp switch
    {
        // Authored: V_Articoli_List_Get.txt
        KordArticoli => string.Empty,

        // Authored: V_Clifor_List_Get.txt
        KordClifor => "(1 = @pers1Clifor OR EXISTS (SELECT 1 FROM GCF_TIPI_RUOLI GTR WHERE GTR.ID_TIPI_CLIFOR = "
            + alias + ".ID_TIPO_CONTO AND GTR.ID_UTENTE = @idUtente AND GTR.VISUALIZZA = 'Y'))",

        // Authored: V_Funzioni_List_Get.txt, V_Organigrammi_List_Get.txt and
        // V_Cittadini_List_Get.txt carry no per-user join.
        KordFunzioni or KordOrganigrammi or KordCittadini => string.Empty,

        // Authored: V_Personale_List_Get.txt.
        KordPersonale => "(1 = @pers1Personale OR EXISTS (SELECT 1 FROM PER_TIPI_RUOLI PTR WHERE PTR.ID_TIPO_ANAGR = "
            + alias + ".ID_TIPO_ANAGR AND PTR.ID_UTENTE = @idUtente AND PTR.VISUALIZZA = 'Y')) "
            + "AND (" + alias + ".ID_UTENTE IN (SELECT ER.ID_UTENTE FROM EVA_RUOLI_AMBITO ER WHERE ER.ID_AMBITO IN "
            + "(SELECT EAE.ID_AMBITO FROM EVA_AMBITI_EVENTO EAE INNER JOIN EVA_RUOLI_AMBITO ERA "
            + "ON ERA.ID_AMBITO = EAE.ID_AMBITO WHERE ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y')) OR 1 = @ambitoVis)",

        // Authored: V_Documenti_List_Get.txt.
        KordDocumenti => "(1 = @docAdmin OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = "
            + alias + ".ID_CARTELLA AND DP.ID_UTENTE = @idUtente AND (DP.L = 'Y' OR DP.M = 'Y')))",

        // Authored: V_Cespiti_List_Get.txt.
        KordCespiti => "(EXISTS (SELECT 1 FROM CES_PERMESSI CP WHERE CP.ID_CESPITE = " + alias
            + ".ID_CESPITE AND CP.ID_UTENTE = @idUtente AND CP.V = 'Y' AND CP.O = 'Y') "
            + "OR 1 = @cesAdmin OR " + alias + ".ID_REFERENTE = @idUtente OR " + alias + ".ID_RESPONSABILE = @idDip)",

        // Authored: V_Progetti_List_Get.txt.
        KordProgetti => "(" + alias + ".ID_RESPONSABILE = @idUtente OR 1 = @tuttiPrg "
            + "OR EXISTS (SELECT 1 FROM V_PRG_INTERFACCE VPI WHERE VPI.ID_PROGETTO = " + alias
            + ".ID_PROGETTO AND VPI.ID_UTENTE = @idUtente))",

        // Authored: V_Eventi_List_Get.txt.
        KordEventi => EventoVisibility.Where(alias),

        _ => throw new ArgumentOutOfRangeException(nameof(kordApp), kordApp,
            "No visibility rule is mapped for this module. Add an arm to ModuleVisibility "
            + "(and record the C/S source in `important md files/module-list-visibility.md`) "
            + "rather than leaving the records unfiltered."),
    };

    public static string AndWhere(int kordApp, string alias, VisibilityContext ctx)
    {
        // An unmapped kord throws from Where instead of returning an empty filter, so a listing
        // never silently loses its restriction.
        string pred = Where(kordApp, alias, ctx);
        // An empty predicate, as for Articoli, appends nothing. For Clifor the result is " AND ((1
        // = @pers1Clifor OR EXISTS ...))". The extra parentheses keep the predicate's own OR and
        // AND from binding with the caller's surrounding conditions, which matters for Personale,
        // whose predicate joins two groups with a top-level AND.
        return pred.Length == 0 ? string.Empty : " AND (" + pred + ")";
    }

    /// <summary>Personale read gate: one reading for server and picker.</summary>
    public static string PersonaleTipoGrant(string tipoExpr) =>
        "(1 = @pers1Personale OR EXISTS (SELECT 1 FROM PER_TIPI_RUOLI PTR WHERE PTR.ID_TIPO_ANAGR = " + tipoExpr
        + " AND PTR.ID_UTENTE = @idUtente AND PTR.VISUALIZZA = 'Y'))";
}

/// <summary>
/// Lookup-picker scope: distinct from list visibility.
/// </summary>
public static class PickerScope
{
    /// <summary>Authored: each `V_*_Picker_Get.txt`.</summary>
    public static string Where(int kordApp, string alias) => kordApp switch
    {
        KordArticoli => alias + ".STATO = 'A' AND " + alias + ".INTERNAL_EXTERNAL = 1",
        KordClifor => alias + ".STATO_CONTO <> 'C'",
        KordFunzioni => alias + ".ATTIVA = 'Y'",
        KordPersonale => alias + ".STATO <> '3' AND " + alias + ".STATO <> '2'",
        KordEventi => alias + ".ID_STATO_EVENTO < 9",
        KordCespiti => alias + ".ID_STATO_CESPITE < 9",
        KordProgetti => "(" + alias + ".DATA_FINE IS NULL OR " + alias + ".DATA_FINE = '')",
        KordCittadini => alias + ".STATO <> '2'",
        // No picker filter.
        KordOrganigrammi or KordDocumenti => string.Empty,
        _ => throw new ArgumentOutOfRangeException(nameof(kordApp), kordApp,
            "No picker scope mapped for this module."),
    };

    public static string AndWhere(int kordApp, string alias)
    {
        // The picker predicates filter only on record state, such as STATO or DATA_FINE, and take
        // no user context. Organigrammi and Documenti return an empty string, and any other kord
        // throws.
        string pred = Where(kordApp, alias);
        // An empty picker predicate, as for Organigrammi or Documenti, appends nothing; otherwise
        // the predicate is wrapped in " AND (...)".
        return pred.Length == 0 ? string.Empty : " AND (" + pred + ")";
    }
}

/// <summary>
/// The authorization order on detail Open that every module shares.
/// </summary>
public static class RecordOpenRule
{
    /// <summary>
    /// Only Clifor, Personale and Eventi return true; every other kord, known or not, returns
    /// false.
    /// </summary>
    public static bool Applies(int kordApp) => kordApp is KordClifor or KordPersonale or KordEventi;

    public static string CanOpenItemCondition(string id) => $@"
                     dbo.sf_HasExecutePrivilege(@userId, @kord) <> 0
                     AND ( dbo.sf_HasPERS1Privilege(@userId, @kord) > 0
                        OR (@kord = 38 AND dbo.sf_HasPERS2Privilege(@userId, @kord) > 0)
                        OR dbo.sf_CanOpenItem(@userId, {id}, @kord) > 0 )
                     AND ( @kord <> 14 OR NOT EXISTS (
                             SELECT 1 FROM EVA_TESTATA_EVENTO ETE
                             WHERE ETE.ID_EVENTO = {id}
                               AND ( ISNULL((SELECT TOP 1 restrict_open FROM EVA_RUOLI_AMBITO
                                             WHERE ID_AMBITO = ETE.ID_AMBITO AND ID_UTENTE = @userId), 'N') = 'Y'
                                  OR ISNULL((SELECT TOP 1 restrict_open FROM EVA_RUOLI_EVENTO
                                             WHERE ID_CLASSE = ETE.ID_CLASSE AND ID_UTENTE = @userId), 'N') = 'Y' ) ) )";

    public static readonly string CanOpenItemSql = "SELECT CASE WHEN " + CanOpenItemCondition("@id") + " THEN 1 ELSE 0 END";

    /// <summary>Detail open check for Personale, sharing the list grant.</summary>
    public static string PersonaleSql(VisibilityContext ctx) =>
        "SELECT CASE WHEN EXISTS (SELECT 1 FROM PER_ANAGRAFICA P WHERE P.ID_DIPENDENTE = @id"
        + ModuleVisibility.AndWhere(ModuleVisibility.KordPersonale, "P", ctx) + ") THEN 1 ELSE 0 END";

    /// <summary>C/S CliforPrivileges.SetPrivileges, read-side predicate.</summary>
    public const string CliforSql = @"
                SELECT CASE WHEN
                     EXISTS (SELECT 1 FROM NGT_PRIVILEGI P
                             JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
                             WHERE A.KORD_APP = 5 AND P.ID_UTENTE = @userId AND P.PRIV_PERS1 = 'Y')
                  OR EXISTS (SELECT 1 FROM GCF_ANAGRAFICA GA
                             JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GA.ID_TIPO_CONTO
                             WHERE GA.ID_CONTO = @id
                               AND EXISTS (SELECT 1 FROM GCF_TIPI_RUOLI GTR
                                           WHERE GTR.ID_TIPI_CLIFOR = GTC.ID_TIPI_CLIFOR
                                             AND GTR.ID_UTENTE = @userId AND GTR.VISUALIZZA = 'Y'))
                  THEN 1 ELSE 0 END";
}
