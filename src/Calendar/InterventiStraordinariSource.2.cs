/*
 * Turns operation headers, both scheduled (with ID_PROG_OPERAZIONE) and extraordinary, into
 * calendar entries. Both queries add a date condition and a user filter to the shared Base SELECT,
 * and Query also adds QuadrantFilter. Every row then goes through Map. The date is DATA_PREVISTA,
 * or DATA_EXEC when that is null. A header is open while DATA_CHIUSURA is null.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Interventi nel calendario (MAN_TESTATA_OPERAZIONI), programmati e straordinari, aperti e chiusi:
/// ogni quadrante si filtra indipendentemente, vedi InterOptions.
/// </summary>
public sealed partial class InterventiStraordinariSource : IImpegnoSource
{
    /// <summary>
    /// The executor is the user of the responsible employee, or ID_UTENTE_RESPONSABILE when no user
    /// maps to that employee. ICONA is 18 for an open scheduled header in state F or T. Otherwise
    /// it is 10/11 for open/closed scheduled headers and 12/13 for open/closed extraordinary ones.
    /// The NGT_UTENTI inner join drops headers whose inserting user has no row there.
    /// </summary>
    private static readonly string Base = $@"
        SELECT MTO.ID_TESTATA_OP, MTO.ID_CESPITE, CA.COD_CESPITE, MTO.DESCR_TITOLO_OPERAZIONE,
               LEFT(ISNULL(MTO.DESCR_OPERAZIONE_TXT, ''), 60) AS DESCR_TXT,
               ISNULL(MTIPO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               MTO.DATA_CHIUSURA, MTO.STATO,
               MTO.ID_UTENTE_RESPONSABILE, ISNULL(VUD.ID_UTENTE, MTO.ID_UTENTE_RESPONSABILE) AS ID_UTENTE_ESECUTORE,
               {InterventiSql.DateAtTime("ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC)", "MTO.ORA_INIZIO")} AS DATA_START,
               {InterventiSql.DateAtTime("ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC)", "MTO.ORA_FINE", 30)} AS DATA_END,
               CASE WHEN MTO.ID_PROG_OPERAZIONE IS NOT NULL
                    THEN CASE WHEN MTO.STATO IN ('F','T') AND MTO.DATA_CHIUSURA IS NULL THEN 18
                              ELSE CASE WHEN MTO.DATA_CHIUSURA IS NULL THEN 10 ELSE 11 END END
                    ELSE CASE WHEN MTO.DATA_CHIUSURA IS NULL THEN 12 ELSE 13 END END AS ICONA
        FROM MAN_TESTATA_OPERAZIONI MTO
        INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = MTO.ID_UTENTE_INS
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MTO.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN MAN_TIPI_OPERAZIONI MTIPO ON MTIPO.ID_TIPO_OPERAZIONE = MTO.ID_TIPO_OPERAZIONE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MTO.ID_RESPONSABILE
        WHERE MTIPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9
          AND (MTO.DATA_PREVISTA IS NOT NULL OR MTO.DATA_EXEC IS NOT NULL)";

    private readonly CalendarPalette _palette;

    public InterventiStraordinariSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 6;
    public string Kind => "inter-straord";

    /// <summary>
    /// An empty list adds no condition. Without copiaResp, only the responsible employee's mapped
    /// user counts, so a header whose executor came from the ID_UTENTE_RESPONSABILE fallback is
    /// excluded.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) =>
        u.Count == 0
            ? ""
            : (copiaResp
                ? " AND (MTO.ID_UTENTE_RESPONSABILE IN @users OR VUD.ID_UTENTE IN @users)"
                : " AND VUD.ID_UTENTE IN @users");

    /// <summary>
    /// Each disabled quadrant adds a NOT clause. For example, PrgChiusi false with the others true
    /// excludes only closed scheduled headers, and all four false returns no rows.
    /// </summary>
    private static string QuadrantFilter(InterOptions o)
    {
        string filter = "";
        if (!o.PrgAperti) filter += " AND NOT (MTO.DATA_CHIUSURA IS NULL AND MTO.ID_PROG_OPERAZIONE IS NOT NULL)";
        if (!o.PrgChiusi) filter += " AND NOT (MTO.DATA_CHIUSURA IS NOT NULL AND MTO.ID_PROG_OPERAZIONE IS NOT NULL)";
        if (!o.StrAperti) filter += " AND NOT (MTO.DATA_CHIUSURA IS NULL AND MTO.ID_PROG_OPERAZIONE IS NULL)";
        if (!o.StrChiusi) filter += " AND NOT (MTO.DATA_CHIUSURA IS NOT NULL AND MTO.ID_PROG_OPERAZIONE IS NULL)";
        return filter;
    }

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var o = options.Inter;
        if (!o.Show) return Enumerable.Empty<Impegno>();

        // This is a half-open range on the same ISNULL date that feeds DATA_START.
        string sql = Base + " AND ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC) >= @from AND ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC) < @to"
                           + QuadrantFilter(o) + UserFilter(users, o.CopiaResp);
        return conn.Query(sql, new { from, to, users })
            .Select(r => Map((Dictionary<string, object?>)DapperExtensions.AsDict((IDictionary<string, object?>)r)));
    }

    /// <summary>
    /// Interventi ancora aperti con data prevista passata.
    /// </summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // Only DATA_PREVISTA is compared, so headers with only DATA_EXEC are never overdue, and
        // quadrant options do not apply here.
        string sql = Base + " AND MTO.DATA_CHIUSURA IS NULL AND MTO.DATA_PREVISTA < @today" + UserFilter(users, options.Inter.CopiaResp);
        return conn.Query(sql, new { today = today.Date, users })
            .Select(r => Map((Dictionary<string, object?>)DapperExtensions.AsDict((IDictionary<string, object?>)r)));
    }
}
