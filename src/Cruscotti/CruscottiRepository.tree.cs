/*
 * Lists the dashboards a user may open and reads the detail row of a single one. Tree first asks
 * whether the user holds any personal privilege on the application with the given KORD_APP, then
 * passes that 0 or 1 result as @pers1 into the visibility query, so the two steps must run in this
 * order.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cruscotti;

/// <summary>Lettura (SELECT) dell'albero dei cruscotti visibili all'utente e del dettaglio.</summary>
public partial class CruscottiRepository
{
    /// <summary>
    /// Shared by every part of this partial class; each call gets a new connection from it and
    /// disposes it.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public CruscottiRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>L'utente ha almeno un privilegio (PRIV_PERS1/2/3 = 'Y') sull'app con il KORD_APP indicato.</summary>
    private const string SqlIsAdmin = @"
        SELECT CASE WHEN EXISTS (
            SELECT 1 FROM NGT_PRIVILEGI P
            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
            WHERE P.ID_UTENTE = @me AND A.KORD_APP = @kord
              AND (P.PRIV_PERS1 = 'Y' OR P.PRIV_PERS2 = 'Y' OR P.PRIV_PERS3 = 'Y')
        ) THEN 1 ELSE 0 END";

    /// <summary>I cruscotti visibili all'utente. @pers1 = 1 (admin, vede tutto) / 0 (vede le
    /// proprie view + le view di comp dashboard + le type-3 (command) abilitategli via privilegi-app).</summary>
    private const string SqlTree = @"
        SELECT DISTINCT CQ.ID_QUERY, CQ.TITOLO_QUERY, CQ.TIPO_TYPE, CQ.IS_SHOW_CHART, CQ.DESCR_GRUPPO
          FROM CRU_QUERY CQ
          LEFT OUTER JOIN CRU_PERMESSI CP ON CQ.ID_QUERY = CP.ID_QUERY
          WHERE (CQ.ID_TEMPLATE IS NULL) AND CQ.HIDDEN = 'N' AND
          (
            ( CQ.TIPO_TYPE IN (1,2) AND
              ( (CQ.IS_COMP_DASH_BOARD = CASE @pers1 WHEN 1 THEN CQ.IS_COMP_DASH_BOARD ELSE 'Y' END)
                OR (CP.ID_UTENTE = CASE @pers1 WHEN 1 THEN CP.ID_UTENTE ELSE @me END) )
            )
            OR
            ( CQ.TIPO_TYPE = 3 AND CQ.ID_QAPP_COMMAND IN (
                SELECT ID_QAPP_COMMAND
                FROM NGT_QAPPS_COMMANDS NQC
                  INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
                  INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
                WHERE NQC.ACTIVE = 'Y' AND NP.ID_UTENTE = @me AND NP.PRIV_EXECUTE = 'Y'
                  AND ( (NQC.NEEDED_PRIVILEGE = 'N')
                     OR (NQC.NEEDED_PRIVILEGE = '1' AND NP.PRIV_PERS1 = 'Y')
                     OR (NQC.NEEDED_PRIVILEGE = '2' AND NP.PRIV_PERS2 = 'Y')
                     OR (NQC.NEEDED_PRIVILEGE = '3' AND NP.PRIV_PERS3 = 'Y')
                     OR (NQC.NEEDED_PRIVILEGE = '4' AND NP.PRIV_PERS4 = 'Y')
                     OR (NQC.NEEDED_PRIVILEGE = '5' AND NP.PRIV_PERS5 = 'Y') )
              ) )
          )
          ORDER BY CQ.DESCR_GRUPPO, CQ.TITOLO_QUERY";

    /// <summary>La riga completa per il foglio dettaglio.</summary>
    private const string SqlDetail = @"
        SELECT ID_QUERY, TITOLO_QUERY, DESCR_QUERY, DESCR_GRUPPO, TIPO_TYPE, VIEW_TYPE,
               IS_SHOW_CHART, ID_QAPP_COMMAND, CODICE_QUERY
          FROM CRU_QUERY WHERE ID_QUERY = @id";

    public virtual List<CruscottoNode> Tree(int userId, int kordCruscotti)
    {
        using var conn = _db.Create();
        // The CASE makes this always 0 or 1.
        var isAdm = conn.ExecuteScalar<int>(SqlIsAdmin, new { me = userId, kord = kordCruscotti });
        return conn.Query(SqlTree, new { pers1 = isAdm, me = userId })
            .Select(r => CruscottoNode.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)r)))
            .ToList();
    }

    public virtual CruscottoDetail? Detail(int id)
    {
        using var conn = _db.Create();
        // No matching id gives null.
        var row = conn.Query(SqlDetail, new { id }).FirstOrDefault();
        return row == null ? null : CruscottoDetail.FromRow(DapperExtensions.AsDict((IDictionary<string, object?>)row));
    }
}
