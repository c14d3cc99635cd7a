/*
 * Lists maintenance headers from MAN_TESTATA_OPERAZIONI, both one-off and plan-generated, whose
 * planned or execution date falls in a calendar window, plus open headers that are already
 * overdue. Build produces the SELECT for each variant, and the results are cached in Base and
 * Scaduti. Query adds the window, the quadrant exclusions and the assignee filter, while
 * QueryScaduti adds only the overdue condition and the assignee filter. Each returned row is
 * turned into an entry through Map.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using static Syrilio.Common.Cols;

namespace Syrilio.Calendar;

/// <summary>
/// Intervento straordinario: MAN_TESTATA_OPERAZIONI. I quattro quadranti
/// (prg/straord × aperti/chiusi) si distinguono per
/// DATA_CHIUSURA / ID_PROG_OPERAZIONE.
/// </summary>
public sealed partial class InterventiStraordinariSource : IImpegnoSource
{
    private readonly CalendarPalette _palette;
    public InterventiStraordinariSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 6;
    public string Kind => "inter-straord";

    /// <summary>
    /// The row date is DATA_PREVISTA, or DATA_EXEC when that is null, and the WHERE clause drops
    /// rows that have neither. ICONA depends on whether a planned operation is linked and whether
    /// the header is closed. A linked header with STATO 'F' or 'T' and no closing date gives 18;
    /// any other open linked header gives 10; an open unlinked header gives 12. The inner join on
    /// NGT_UTENTI drops headers whose inserting user has no row there.
    /// </summary>
    private static string Build(bool scaduti) => $@"
        SELECT MTO.ID_TESTATA_OP, MTO.ID_CESPITE, CA.COD_CESPITE, MTO.DESCR_TITOLO_OPERAZIONE,
               LEFT(ISNULL(MTO.DESCR_OPERAZIONE_TXT, ''), 60) AS DESCR_TXT,
               ISNULL(MTIPO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               MTO.DATA_CHIUSURA, MTO.STATO,
               MTO.ID_UTENTE_RESPONSABILE, ISNULL(VUD.ID_UTENTE, MTO.ID_UTENTE_RESPONSABILE) AS ID_UTENTE_ESECUTORE,
               {InterventiSql.DateAtTime("ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC)", "MTO.ORA_INIZIO", 0)} AS DATA_START,
               {InterventiSql.DateAtTime("ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC)", "MTO.ORA_FINE", 30)} AS DATA_END,
               CASE WHEN MTO.ID_PROG_OPERAZIONE IS NOT NULL
                    THEN CASE WHEN MTO.STATO IN ('F','T') AND MTO.DATA_CHIUSURA IS NULL THEN 18
                              ELSE CASE WHEN MTO.DATA_CHIUSURA IS NULL THEN 10 ELSE 11 END END
                    ELSE CASE WHEN MTO.DATA_CHIUSURA IS NULL THEN 12 ELSE 13 END END AS ICONA{(scaduti ? $", {ScadutiSql.GridExtras("MTO.DATA_CHIUSURA", "ISNULL(MPO.DESCR_TITOLO_OPERAZIONE, MTO.DESCR_TITOLO_OPERAZIONE)")},\r\n               VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,\r\n               {ScadutiSql.UserName("MTO.ID_UTENTE_RESPONSABILE")} AS DESCR_RESPONSABILE,\r\n               NU.DESCR_UTENTE AS PROPOSEDBY, {ScadutiSql.CespiteColumns("CA")},\r\n               ISNULL(MTIPO1.DESCR_TIPO_OPERAZIONE, MTIPO.DESCR_TIPO_OPERAZIONE) AS DESCR_TIPO_PROMEMORIA" : "")}
        FROM MAN_TESTATA_OPERAZIONI MTO
        INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = MTO.ID_UTENTE_INS
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MTO.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN MAN_TIPI_OPERAZIONI MTIPO ON MTIPO.ID_TIPO_OPERAZIONE = MTO.ID_TIPO_OPERAZIONE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MTO.ID_RESPONSABILE{(scaduti ?
            $"{ScadutiSql.UbicazioneJoin("CA")}\r\n        LEFT OUTER JOIN MAN_PRG_OPERAZIONI MPO ON MPO.ID_PROG_OPERAZIONE = MTO.ID_PROG_OPERAZIONE\r\n        LEFT OUTER JOIN MAN_TIPI_OPERAZIONI MTIPO1 ON MTIPO1.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE" : "")}
        WHERE MTIPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9
          AND (MTO.DATA_PREVISTA IS NOT NULL OR MTO.DATA_EXEC IS NOT NULL)";

    // classic mostra open/closed allo stesso responsabile: in calendario copia al responsabile, come prg/action.
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) => u.Count == 0 ? "" :
        !copiaResp ? " AND VUD.ID_UTENTE IN @users"
        : " AND (MTO.ID_UTENTE_RESPONSABILE IN @users OR VUD.ID_UTENTE IN @users)";

    /// <summary>
    /// Each disabled quadrant adds one exclusion. With all quadrants enabled nothing is added, and
    /// with all disabled no row can pass. For example, turning off PrgChiusi alone removes closed
    /// headers that have a planned operation.
    /// </summary>
    private static string QuadrantFilter(InterOptions o)
    {
        var sql = "";
        if (!o.PrgAperti) sql += " AND NOT (MTO.DATA_CHIUSURA IS NULL AND MTO.ID_PROG_OPERAZIONE IS NOT NULL)";
        if (!o.PrgChiusi) sql += " AND NOT (MTO.DATA_CHIUSURA IS NOT NULL AND MTO.ID_PROG_OPERAZIONE IS NOT NULL)";
        if (!o.StrAperti) sql += " AND NOT (MTO.DATA_CHIUSURA IS NULL AND MTO.ID_PROG_OPERAZIONE IS NULL)";
        if (!o.StrChiusi) sql += " AND NOT (MTO.DATA_CHIUSURA IS NOT NULL AND MTO.ID_PROG_OPERAZIONE IS NULL)";
        return sql;
    }

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        // The grid variant selects the extra columns and joins of the Scaduti SQL.
        var baseSql = grid ? Scaduti : Base;
        var o = options.Inter;
        if (!o.Show) return Enumerable.Empty<Impegno>();
        // The window is half-open and uses the same date expression that feeds DATA_START.
        var sql = baseSql + " AND ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC) >= @from AND ISNULL(MTO.DATA_PREVISTA, MTO.DATA_EXEC) < @to"
            + QuadrantFilter(o) + UserFilter(users, o.CopiaResp);
        var rows = conn.Query(sql, new { from, to, users });
        return rows.Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // Only open headers are returned, and they are compared on DATA_PREVISTA alone, so a
        // header that has only DATA_EXEC is never overdue. Quadrant options are not applied here.
        var sql = Scaduti + " AND MTO.DATA_CHIUSURA IS NULL AND MTO.DATA_PREVISTA < @today" + UserFilter(users, options.Inter.CopiaResp);
        var rows = conn.Query(sql, new { today = today.Date, users });
        return rows.Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    /// <summary>
    /// Both strings are built once at type initialization; Build reads no other static field, so
    /// the order of declaration does not matter.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Scaduti = Build(true);
}
