/*
 * Lists advanced meter-based maintenance schedules with no operation open as calendar cards. Inner
 * computes each schedule's next due date, Outer places the card at 09:00 for 30 minutes and drops
 * schedules without a due date, and UserFilter appends an optional executor or responsible
 * restriction. Query takes due dates in a range, QueryScaduti the overdue ones, and both turn rows
 * into Impegno cards through Map.
 */
using Dapper;
using Syrilio.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Syrilio.Config.DapperExtensions;

namespace Syrilio.Calendar;

/// <summary>
/// The home calendar's kind-9 source: advanced (meter-based) scheduled interventions without an open operation, one row per intervention at <c>ADV_FUTURE_DATE</c> + 09:00 for 30 minutes. <see cref="Query"/> returns those inside [from,to), <see cref="QueryScaduti"/> the overdue ones. <c>EXEC_USER</c> is the executor's user when the executor is a person; function executors match through their members in the user filter.
/// </summary>
public sealed class InterventiAdvSource : IImpegnoSource {
    private readonly CalendarPalette _palette;
    public int EventType => 9;
    public string Kind => "inter-adv";
    public InterventiAdvSource(CalendarPalette palette) => _palette = palette;

    /// <summary>
    /// Takes the larger of the highest recorded meter value and LAST_VALUE; if its remainder by
    /// VALORE plus THRESHOLD reaches VALORE, the schedule is due today at midnight, otherwise
    /// LAST_DATE moves on by ADV_FREQUENZA years, months, weeks or days for types 1 to 4. Example:
    /// VALORE 1000, reading 2950, THRESHOLD 100 gives 950 + 100 = 1050, so due today; with
    /// THRESHOLD 0 the date branch applies. A VALORE of 0 nulls the remainder, so the date branch
    /// applies; other frequency types yield NULL.
    /// </summary>
    private static string Inner(bool scaduti) => $$"""

        SELECT MPO.ID_PROG_OPERAZIONE, MPO.ID_CESPITE, CA.COD_CESPITE, MPO.DESCR_TITOLO_OPERAZIONE, MPO.NOTE,
               ISNULL(MTO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               VUD.ID_UTENTE AS EXEC_USER, MPO.ID_ESECUTORE, MPO.IS_FUNCTION,
               MPO.ID_RESPONSABILE, MPO.IS_FUNCTION_RESPONSIBLE,{{(scaduti ? $$"""

               -- No fan-out over the executor function's members here, so a function executor shows its code alone.
               CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.DESCR_DIPENDENTE ELSE MF1.COD_FUNZIONE END AS DESCR_ESECUTORE,
               {{ScadutiSql.CespiteColumns("CA")}}, MTO.DESCR_TIPO_OPERAZIONE AS DESCR_TIPO_PROMEMORIA,
""" : "")}}
               CASE WHEN MPO.IS_ADVANCE = 'Y' AND MPO.MODE = 0 THEN
                 CASE WHEN ((CASE WHEN ISNULL(MX.VALORE_REACHED, 0) > MPO.LAST_VALUE THEN MX.VALORE_REACHED ELSE MPO.LAST_VALUE END
                             % NULLIF(MPO.VALORE, 0)) + MPO.THRESHOLD) >= MPO.VALORE
                      THEN CAST(FLOOR(CAST(GETDATE() AS FLOAT)) AS DATETIME)
                      WHEN MPO.ID_TIPO_ADV_FREQUENZA = 1 THEN DATEADD(YEAR,  MPO.ADV_FREQUENZA, MPO.LAST_DATE)
                      WHEN MPO.ID_TIPO_ADV_FREQUENZA = 2 THEN DATEADD(MONTH, MPO.ADV_FREQUENZA, MPO.LAST_DATE)
                      WHEN MPO.ID_TIPO_ADV_FREQUENZA = 3 THEN DATEADD(WEEK,  MPO.ADV_FREQUENZA, MPO.LAST_DATE)
                      WHEN MPO.ID_TIPO_ADV_FREQUENZA = 4 THEN DATEADD(DAY,   MPO.ADV_FREQUENZA, MPO.LAST_DATE) END
               ELSE NULL END AS ADV_FUTURE_DATE
        FROM MAN_PRG_OPERAZIONI MPO
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MPO.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN MAN_TIPI_OPERAZIONI MTO ON MTO.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPO.ID_ESECUTORE AND MPO.IS_FUNCTION = 'N'
{{(scaduti ? $$"""

        LEFT OUTER JOIN MSQ_FUNZIONI MF1 ON MPO.IS_FUNCTION = 'Y' AND MF1.ID_FUNZIONE = MPO.ID_ESECUTORE{{ScadutiSql.UbicazioneJoin("CA")}}
""" : "")}}
        LEFT OUTER JOIN (SELECT MAX(VALORE) AS VALORE_REACHED, ID_CESPITE, ID_UM
                         FROM MAN_UM_REGISTRAZIONI GROUP BY ID_CESPITE, ID_UM) MX
               ON MX.ID_CESPITE = MPO.ID_CESPITE AND MX.ID_UM = MPO.ID_UM
        WHERE MPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9 AND MPO.IS_FATHER = 'N'
          AND NOT EXISTS (SELECT 1 FROM MAN_TESTATA_OPERAZIONI MTOP
                          WHERE MTOP.ID_PROG_OPERAZIONE = MPO.ID_PROG_OPERAZIONE AND MTOP.STATO <> 'C')
          AND MPO.SOSPESO = 'N' AND MPO.IS_ADVANCE = 'Y' AND MPO.MODE = 0
""";

    /// <summary>
    /// Ends in an open WHERE so callers append AND clauses; a schedule without a person executor
    /// gets executor user 0, and the scaduti flag adds the grid label columns that Inner adds under
    /// the same flag.
    /// </summary>
    private static string Outer(bool filterUsers, bool scaduti = false) => $$"""

        SELECT ADV.ID_PROG_OPERAZIONE, ADV.ID_CESPITE, ADV.COD_CESPITE, ADV.DESCR_TITOLO_OPERAZIONE, ADV.NOTE,
               ADV.INTERVENTO_AZIONI,
               ISNULL(ADV.EXEC_USER, 0) AS ID_UTENTE_ESECUTORE, ADV.ID_ESECUTORE, ADV.IS_FUNCTION,
               {{ScadutiSql.ResponsibleUser("ADV", filterUsers)}} AS ID_UTENTE_RESPONSABILE,{{(scaduti ? $$"""
{{ScadutiSql.GridExtras("NULL", "ADV.DESCR_TITOLO_OPERAZIONE")}},
               ADV.DESCR_ESECUTORE, {{ScadutiSql.ResponsibleLabel("ADV")}} AS DESCR_RESPONSABILE,
               ADV.RIF, ADV.RIF_NRO, ADV.TIPO_ITEM, ADV.STATO_ITEM, ADV.DESCR_ITEM, ADV.DESCR_TIPO_PROMEMORIA,
""" : "")}}
               DATEADD(hour, 9, ADV.ADV_FUTURE_DATE) AS DATA_START,
               DATEADD(minute, 30, DATEADD(hour, 9, ADV.ADV_FUTURE_DATE)) AS DATA_END,
               ADV.ADV_FUTURE_DATE
        FROM ( {{Inner(scaduti)}} ) ADV
        WHERE ADV.ADV_FUTURE_DATE IS NOT NULL
""";

    // Executor user, a member of the executor function, or (copiaResp) the responsible side.
    internal static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) => u.Count == 0 ? "" : $"""

        AND ( ADV.EXEC_USER IN @users
           OR EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI MPF JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
                      WHERE ADV.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = ADV.ID_ESECUTORE AND VUD1.ID_UTENTE IN @users){(copiaResp ? $" OR {ScadutiSql.ResponsibleVisible("ADV")}" : "")} )
""";

    /// <summary>
    /// Returns nothing unless the intervention source and its open-schedule option are on; grid
    /// adds the same extra columns as the overdue list.
    /// </summary>
    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false) {
        if (!options.Inter.Show || !options.Inter.PrgAperti) return Enumerable.Empty<Impegno>();
        // Half-open range: a card due exactly at to belongs to the next window. An empty user list
        // adds no filter, and CopiaResp also admits rows through the responsible side.
        var sql = Outer(users.Count > 0, grid) + " AND ADV.ADV_FUTURE_DATE >= @from AND ADV.ADV_FUTURE_DATE < @to" + UserFilter(users, options.Inter.CopiaResp);
        // Dapper expands @users into the IN list; each row is mapped as the sequence is
        // enumerated.
        return conn.Query(sql, new { from, to, users }).Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options) {
        var sql = Outer(users.Count > 0, scaduti: true) + " AND ADV.ADV_FUTURE_DATE < @today" + UserFilter(users, options.Inter.CopiaResp);
        // today is cut to midnight, so a schedule due today is not overdue: at 14:00 @today is
        // 00:00 of the same day, and 00:00 < 00:00 fails.
        return conn.Query(sql, new { today = today.Date, users }).Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    private Impegno Map(IDictionary<string, object?> r) {
        long op = Cols.IntOr(r, "ID_PROG_OPERAZIONE");
        int? execUser = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var (start, end) = (Cols.Dt(r, "DATA_START"), Cols.Dt(r, "DATA_END"));
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_CESPITE"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"), Cols.Str(r, "NOTE"));
        int cespite = Cols.IntOr(r, "ID_CESPITE");
        // The key offsets the schedule id and includes the executor user; checked throws
        // OverflowException when the schedule id exceeds the int range. Intervento actions are
        // enabled only when the operation type's CHIUSURA_AUTOMATICA is Y, which Inner defaults to
        // N.
        return ScadutiColumns.WithScadutiColumns(new Impegno(
            Impegno.KeyFor(EventType, 11000000 + op, execUser),
            op,
            EventType,
            22,
            title,
            start,
            end,
            false,
            10,
            _palette.ColorForKord(22), execUser, title) { TargetKord = 22, TargetId = cespite,
            Intervento = new CalendarInterventoTarget(cespite, null, checked((int)op)) { ActionsEnabled = Cols.IsY(r, "INTERVENTO_AZIONI"), Advanced = true }
        }, r);
    }
}
