using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
namespace Syrilio.Evento;
/// <summary>The catalogues of New Event: the CLASSI you may start, the MODELLI offered, and the selected
/// classe’s ambiti and tipologie. Reads only.</summary>
public sealed record NuovoEventoLookups(List<NuovoClasse> Classi, List<NuovoModello> Modelli,
    List<LookupItem> Ambiti, List<LookupItem> Tipologie);
/// <summary>
/// Every method only reads. Each public call opens its own connection from the factory, so the
/// repository holds no per-request state.
/// </summary>
public sealed class EventoCreationLookupsRepository(IDbConnectionFactory db)
{
    /// <summary>CLASSI you may start: active, not hidden, not owned by a template, with the user's IMMISSIONE
    /// role (or an admin), and holding at least one modello (one allowing quick start, when quick starting).</summary>
    internal const string ClassiSql = """
        SELECT EC.ID_CLASSE AS ID, EC.DESCR_CLASSE AS DESCR
        FROM EVA_CLASSI_EVENTO EC
        WHERE EC.ATTIVA = 'Y' AND EC.HIDDEN = 'N' AND EC.ID_TEMPLATE IS NULL
          AND (@admin = 1 OR EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO ERE
                                      WHERE ERE.ID_CLASSE = EC.ID_CLASSE AND ERE.ID_UTENTE = @userId AND ERE.IMMISSIONE = 'Y'))
          -- Quick start (an evento started FROM a module record): the C/S narrows the CLASSI list too, so a
          -- class with no quick-start template is not offered at all (frSceltaNuovoEvento.pas:309).
          AND EXISTS (SELECT 1
                        FROM EVA_TEMPL_TESTATA Q
                        LEFT JOIN EVA_TIPOLOGIE_EVENTO QT ON QT.ID_TIPOLOGIA = Q.ID_TIPOLOGIA
                       WHERE Q.ID_CLASSE = EC.ID_CLASSE AND Q.ID_TEMPLATE IS NULL AND Q.ATTIVO = 'Y'
                         AND (QT.ID_RESPONSABILE IS NULL OR EXISTS (
                              SELECT 1 FROM NGT_UTENTI QU WHERE QU.ID_UTENTE = QT.ID_RESPONSABILE))
                         AND (@quickStart = 0 OR Q.ALLOW_QUICK_START = 'Y'))
          -- Do not pre-filter by source module/type: Delphi validates reference compatibility only after the
          -- user chooses a modello, through the existing SourceRefResolver gate.
        ORDER BY EC.SEQUENZA, EC.DESCR_CLASSE
        """;
    /// <summary>MODELLI of a class (no classe → across all): an active modello of a class the user may start
    /// (the IMMISSIONE role, or an admin), and — when it has an ambito — the user's VISUALIZZA grant, with NO
    /// admin bypass. A public-info modello is offered only with a configured link. When quick starting, only
    /// modelli with `ALLOW_QUICK_START='Y'`.</summary>
    private const string ModelliSql = """
        SELECT ETT.ID_TEMPLATE_EVENTO AS ID, ETT.ID_CLASSE,
               LTRIM(RTRIM(ETT.DESCR_TEMPLATE)) AS DESCR, RTRIM(ETT.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
               ETT.ID_AMBITO, RTRIM(EAE.DESCR_AMBITO) AS DESCR_AMBITO, ETT.ID_TIPOLOGIA,
               ETT.ID_UTENTE_RESP, RTRIM(ISNULL(ETT.IS_FUNCTION, 'N')) AS IS_FUNCTION,
               LTRIM(RTRIM(ETT.DESCR_TITOLO)) AS DESCR_TITOLO,
               ETT.SUPPORT_PUBLIC_INFO, TOK.ID_QBW_URL_TOKEN AS LINK_ID, TOK.INFO_CONTENT AS LINK_INFO
        FROM EVA_TEMPL_TESTATA ETT
          JOIN EVA_CLASSI_EVENTO EC ON EC.ID_CLASSE = ETT.ID_CLASSE
          LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETT.ID_AMBITO
          -- The modello''s link config (the latest row, as the configurator reads it). No row = no GUID = no link,
          -- whatever the flags say. Its INFO_CONTENT is returned raw and judged in C# (SoloDaLink): customer
          -- servers still run SQL Server 2014, which has no ISJSON/JSON_VALUE.
          OUTER APPLY (SELECT TOP 1 QW.ID_QBW_URL_TOKEN, QW.INFO_CONTENT
                       FROM QBW_URL_TOKENS QW
                       WHERE QW.TOKEN_TYPE = 'M' AND QW.MAIN_ID = ETT.ID_TEMPLATE_EVENTO
                       ORDER BY QW.ID_QBW_URL_TOKEN DESC) TOK
        WHERE ETT.ATTIVO = 'Y'
          -- DELIBERATE DIVERGENCE from the C/S (frSceltaNuovoEvento.dfm:934 filters SUPPORT_PUBLIC_INFO='N'
          -- flat out), which forces a site to keep TWO templates for one process — one for the manual insert,
          -- one for the web link. Here a public-info template IS offered as long as it carries a configured
          -- link; picking it opens the public web wizard in a new tab instead of the in-app form.
          -- START_FROM_QMOBILE only says a link is ALLOWED: the GUID is born with the Configura form, so
          -- without the token row there is nothing to open and the template stays hidden exactly as before.
          AND (ETT.SUPPORT_PUBLIC_INFO = 'N' OR (ETT.START_FROM_QMOBILE = 'Y' AND TOK.ID_QBW_URL_TOKEN IS NOT NULL))
          -- The quick-start exclusion of solo-da-link modelli is applied in C# (Find), see SoloDaLink.
          AND EC.ATTIVA = 'Y' AND EC.HIDDEN = 'N' AND EC.ID_TEMPLATE IS NULL
          AND (@classe IS NULL OR ETT.ID_CLASSE = @classe)
          AND (@admin = 1 OR EXISTS (SELECT 1 FROM EVA_RUOLI_EVENTO ERE
                                      WHERE ERE.ID_CLASSE = EC.ID_CLASSE AND ERE.ID_UTENTE = @userId AND ERE.IMMISSIONE = 'Y'))
          -- No @admin bypass on the ambito grant, deliberately: the C/S puts :TUTTE on the CLASSE clause only
          -- (frSceltaNuovoEvento.sqlListaTemplate), so an eventi admin without the ambito role does NOT see the
          -- modello. Our modelli LIST already enforced it that way; this picker did not, and the two surfaces
          -- disagreed. See `important md files/module-list-visibility.md` (F7).
          AND (ETT.ID_AMBITO IS NULL OR EXISTS (SELECT 1 FROM EVA_RUOLI_AMBITO ERA
                                      WHERE ERA.ID_AMBITO = ETT.ID_AMBITO AND ERA.ID_UTENTE = @userId AND ERA.VISUALIZZA = 'Y'))
          -- Quick start: only modelli flagged ''Consenti avvio veloce'' may start an evento from a module
          -- record (frSceltaNuovoEvento.pas:616). On this dev DB that is 8 of 436 active modelli, so the
          -- filter is the difference between a usable picker and the whole catalogue.
          AND (@quickStart = 0 OR ETT.ALLOW_QUICK_START = 'Y')
          -- Source module/type compatibility is checked after selection, exactly like the C/S.
        ORDER BY ETT.DESCR_TEMPLATE
        """;
    /// <summary>
    /// Filtered only by id and by whatever HiddenClass.RowVisible admits for alias ETT. There are
    /// no active, role, ambito or quick-start conditions, and no link columns, so a row here says
    /// nothing about whether the modello may be started.
    /// </summary>
    internal static readonly string ModelloByIdSql = @"
        SELECT ETT.ID_TEMPLATE_EVENTO AS ID, ETT.ID_CLASSE,
               LTRIM(RTRIM(ETT.DESCR_TEMPLATE)) AS DESCR, RTRIM(ETT.WORKFLOW_TYPE) AS WORKFLOW_TYPE,
               ETT.ID_AMBITO, RTRIM(EAE.DESCR_AMBITO) AS DESCR_AMBITO, ETT.ID_TIPOLOGIA,
               ETT.ID_UTENTE_RESP, RTRIM(ISNULL(ETT.IS_FUNCTION, 'N')) AS IS_FUNCTION,
               LTRIM(RTRIM(ETT.DESCR_TITOLO)) AS DESCR_TITOLO
        FROM EVA_TEMPL_TESTATA ETT
          LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETT.ID_AMBITO
        WHERE ETT.ID_TEMPLATE_EVENTO = @templateId
          AND " + HiddenClass.RowVisible("ETT");
    /// <summary>The selected modello’s owner, descriptors and flags, by id. This is deliberately NOT gated by
    /// the chooser filters.</summary>
    public NuovoModello? FindModelloById(int templateId)
    {
        // A fresh connection is opened for each lookup and disposed when the method returns.
        using var conn = db.Create();
        // FirstOrDefault gives null when no row passes the filter, so callers must handle a
        // missing modello. AvviaDaWeb keeps the value FromRow gives it, because the link columns
        // are not selected here.
        return conn.Query(ModelloByIdSql, new { templateId })
            .Select(r => NuovoModello.FromRow(((IDictionary<string, object?>)r).AsDict())).FirstOrDefault();
    }

    /// <summary>Whether the caller may start THIS modello now, re-evaluated on a submit rather than trusted on
    /// display. Reuses the chooser's own filter set (<see cref="Find"/>), so the server lets through exactly
    /// the modelli the dropdown offers.</summary>
    public bool CanStartModello(int userId, bool admin, int templateId) =>
        Find(userId, admin, null).Modelli.Any(m => m.Id == templateId);

    /// <summary>A modello opened only through its web link: it has a link token row, AND it is public-info or
    /// the token’s content allows anonymous login. A NULL token row means no link at all.</summary>
    internal static bool SoloDaLink(IDictionary<string, object?> r) =>
        r.Integer("LINK_ID") is not null &&
        (r.IsY("SUPPORT_PUBLIC_INFO") || UrlTokenInfoContent.Parse(r.Str("LINK_INFO")).AnonymousLogin);

    /// <summary>The classe the ambiti and tipologie are read for: none when <paramref name="classe"/> is null
    /// or the selected class is HIDDEN.</summary>
    public static int? EffectiveClasse(int? classe, Func<int, bool> isHidden) =>
        classe is not int c || isHidden(c) ? null : c;

    /// <summary>
    /// quickStartOnly narrows both classi and modelli. With classe null, modelli span every
    /// startable class and ambiti and tipologie come back empty.
    /// </summary>
    public NuovoEventoLookups Find(int userId, bool admin, int? classe, bool quickStartOnly = false,
        int? sourceKord = null, int? sourceTipo = null)
    {
        // One connection serves every query in this call, including the isHidden callback given to
        // EffectiveClasse. That callback runs synchronously inside the using scope, so it never
        // sees a disposed connection.
        using var conn = db.Create();
        // The SQL tests @admin = 1 and @quickStart = 0, so the flags are passed as the integers
        // 1/0 rather than as bools. The same `a` also feeds @tutti in the ambiti query.
        int a = admin ? 1 : 0, qs = quickStartOnly ? 1 : 0;
        // The classi list ignores `classe`, so it stays the same whichever class is selected.
        // sourceKord and sourceTipo are bound, but ClassiSql does not reference them.
        var classi = conn.Query(ClassiSql, new { userId, admin = a, quickStart = qs, sourceKord, sourceTipo }).Select(r => NuovoClasse.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
        // AvviaDaWeb is computed from the raw row, before the row is turned into a record, because
        // the link columns (LINK_ID, LINK_INFO, SUPPORT_PUBLIC_INFO) are read only here. Without
        // quick start, solo-da-link modelli stay in the list and the UI opens them in the web
        // wizard; with quick start they are dropped.
        var modelli = conn.Query(ModelliSql, new { userId, admin = a, classe, quickStart = qs, sourceKord, sourceTipo })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).Select(r => NuovoModello.FromRow(r) with { AvviaDaWeb = SoloDaLink(r) })
            // Solo-da-link modelli are never started from a module record.
            .Where(m => !quickStartOnly || !m.AvviaDaWeb).ToList();
        // Ambiti and tipologie only for a selected class that is not hidden.
        int? effClasse = EffectiveClasse(classe, id => conn.ExecuteScalar<int>(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM EVA_CLASSI_EVENTO C WHERE C.ID_CLASSE = @id AND C.HIDDEN = 'Y') " +
            "THEN 1 ELSE 0 END", new { id }) == 1);
        // Unlike ModelliSql, this ambito filter does let an admin through (@tutti = 1), so an
        // admin may see ambiti whose modelli are hidden from the same user. The result is an empty
        // list, not a query, when there is no effective classe.
        var ambiti = effClasse is not int sel ? new List<LookupItem>() : conn.Query("""
        SELECT EAE.ID_AMBITO AS ID, RTRIM(EAE.DESCR_AMBITO) AS DESCR
        FROM EVA_CLASSI_EVENTO EC
          INNER JOIN EVA_AMBITO_CLASSI EAC ON EAC.ID_CLASSE = EC.ID_CLASSE
          INNER JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = EAC.ID_AMBITO
        WHERE EC.ID_CLASSE = @idClasse AND EAC.ASSIGNED = 'Y' AND EAE.ATTIVO = 'Y'
          AND (@tutti = 1 OR EXISTS (SELECT 1 FROM EVA_RUOLI_AMBITO ERA
               WHERE ERA.ID_AMBITO = EAE.ID_AMBITO AND ERA.ID_UTENTE = @idUtente AND ERA.VISUALIZZA = 'Y'))
        ORDER BY EAE.SEQUENZA, EAE.DESCR_AMBITO
        """, new { idClasse = sel, idUtente = userId, tutti = a }).Select(r => LookupItem.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
        // Tipologie are filtered only by class and ATTIVA, with no per-user role check. They are
        // empty under the same rule as ambiti.
        var tipologie = effClasse is not int tc ? new List<LookupItem>() : conn.Query("""
        SELECT ID_TIPOLOGIA AS ID, RTRIM(DESCR_TIPOLOGIA) AS DESCR
        FROM EVA_TIPOLOGIE_EVENTO WHERE ID_CLASSE = @idClasse AND ATTIVA = 'Y'
        ORDER BY SEQUENZA, DESCR_TIPOLOGIA
        """, new { idClasse = tc }).Select(r => LookupItem.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
        // The argument order must match NuovoEventoLookups: Classi, Modelli, Ambiti, Tipologie.
        return new(classi, modelli, ambiti, tipologie);
    }
}
