/*
 * Builds calendar events for advanced, value-driven maintenance programs whose next activation
 * date the database computes. Query and QueryScaduti each append a date condition and an optional
 * user filter to the same nested SQL, run it through Dapper and turn every row into an Impegno
 * through Map. The inner query decides the date, and the outer one drops rows with no date and
 * sets the 09:00-09:30 slot, so every appended condition must use the ADV alias.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Advanced operation-type &lt;-&gt; asset scheduled (future next date): an inner query
/// (with its `MX` MAX-valore join and the per-row `ADV_FUTURE_DATE` CASE expression)
/// wrapped in an outer query filtering `ADV_FUTURE_DATE IS NOT NULL` and projecting
/// `+9h` / `+9h+30min`. Events at 09:00-09:30 of the next-activation date. `Kind="inter-adv"`,
/// kordTarget=22. Visibility filter rule: `ADV.ID_ESECUTORE`/`ADV.IS_FUNCTION`
/// + optional copyResp `ADV.ID_RESPONSABILE`/`ADV.RESP_USER`.
/// </summary>
public sealed class InterventiAdvSource : IImpegnoSource {
    private readonly CalendarPalette _palette;
    public InterventiAdvSource(CalendarPalette palette) => _palette = palette;

    public int EventType    => 9;
    public string Kind      => "inter-adv";

    /// <summary>
    /// The next date is today at midnight when the reached value (the larger of the registered
    /// maximum and LAST_VALUE), taken modulo VALORE and plus THRESHOLD, reaches VALORE: with 1450,
    /// VALORE 500 and THRESHOLD 100, 450 + 100 = 550 &gt;= 500. Otherwise LAST_DATE is moved
    /// forward by ADV_FREQUENZA years, months, weeks or days for frequency types 1 to 4, and any
    /// other type yields NULL. A VALORE of 0 makes the modulo NULL, so the frequency branch
    /// decides. The NOT EXISTS drops programs that still have a header whose state is not 'C'.
    /// </summary>
    const string Inner = @"
        SELECT MPO.ID_PROG_OPERAZIONE, MPO.ID_CESPITE, CA.COD_CESPITE, MPO.DESCR_TITOLO_OPERAZIONE, MPO.NOTE,
               ISNULL(MTO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               VUD.ID_UTENTE AS EXEC_USER, MPO.ID_ESECUTORE, MPO.IS_FUNCTION,
               MPO.ID_RESPONSABILE, VUDRESP.ID_UTENTE AS RESP_USER,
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
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUDRESP ON VUDRESP.ID_DIPENDENTE = MPO.ID_RESPONSABILE
        LEFT OUTER JOIN (SELECT MAX(VALORE) AS VALORE_REACHED, ID_CESPITE, ID_UM
                         FROM MAN_UM_REGISTRAZIONI GROUP BY ID_CESPITE, ID_UM) MX
               ON MX.ID_CESPITE = MPO.ID_CESPITE AND MX.ID_UM = MPO.ID_UM
        WHERE MPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9 AND MPO.IS_FATHER = 'N'
          AND NOT EXISTS (SELECT 1 FROM MAN_TESTATA_OPERAZIONI MTOP
                          WHERE MTOP.ID_PROG_OPERAZIONE = MPO.ID_PROG_OPERAZIONE AND MTOP.STATO <> 'C')
          AND MPO.SOSPESO = 'N' AND MPO.IS_ADVANCE = 'Y' AND MPO.MODE = 0";

    const string Outer = @"
        SELECT ADV.ID_PROG_OPERAZIONE, ADV.ID_CESPITE, ADV.COD_CESPITE, ADV.DESCR_TITOLO_OPERAZIONE, ADV.NOTE,
               ADV.INTERVENTO_AZIONI,
               ISNULL(ADV.EXEC_USER, 0) AS ID_UTENTE_ESECUTORE, ADV.ID_ESECUTORE, ADV.IS_FUNCTION,
               COALESCE(ADV.RESP_USER, ADV.ID_RESPONSABILE) AS ID_UTENTE_RESPONSABILE,
               DATEADD(hour, 9, ADV.ADV_FUTURE_DATE) AS DATA_START,
               DATEADD(minute, 30, DATEADD(hour, 9, ADV.ADV_FUTURE_DATE)) AS DATA_END,
               ADV.ADV_FUTURE_DATE
        FROM ( " + Inner + @" ) ADV
        WHERE ADV.ADV_FUTURE_DATE IS NOT NULL";

    static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) => u.Count == 0 ? "" : @"
        AND ( ADV.EXEC_USER IN @users
           OR EXISTS (SELECT 1 FROM MSQ_PERS_FUNZIONI MPF JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
                      WHERE ADV.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = ADV.ID_ESECUTORE AND VUD1.ID_UTENTE IN @users)" + (copiaResp ? " OR ADV.ID_RESPONSABILE IN @users OR ADV.RESP_USER IN @users" : "") + " )";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
                                      IReadOnlyCollection<int> users, CalendarOptions options) {
        // Both Inter.Show and Inter.PrgAperti must be set; otherwise no SQL runs.
        if (!options.Inter.Show || !options.Inter.PrgAperti) return Enumerable.Empty<Impegno>();

        // The range is half-open and is tested on the activation date itself, not on the 09:00
        // start.
        var sql = Outer
                  + " AND ADV.ADV_FUTURE_DATE >= @from AND ADV.ADV_FUTURE_DATE < @to" + UserFilter(users, options.Inter.CopiaResp);
        var rows = conn.Query(sql, new { from, to, users });
        return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
                                             IReadOnlyCollection<int> users, CalendarOptions options) {
        // Only dates before the start of today count, so programs whose threshold has been
        // reached, which are dated today at midnight, are not returned here. This method does not
        // check the Show or PrgAperti options.
        var sql = Outer + " AND ADV.ADV_FUTURE_DATE < @today" + UserFilter(users, options.Inter.CopiaResp);
        var rows = conn.Query(sql, new { today = today.Date, users });
        return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    private Impegno Map(IDictionary<string, object?> r) {
        long progOper = Cols.IntOr(r, "ID_PROG_OPERAZIONE", 0);
        int? execUtenteId = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var start  = Cols.Dt(r, "DATA_START");
        var end    = Cols.Dt(r, "DATA_END");
        var prefix = CalendarText.JoinDash(Cols.Str(r, "COD_CESPITE"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"), Cols.Str(r, "NOTE"));
        int idCesp = Cols.IntOr(r, "ID_CESPITE", 0);
        // The key adds 11000000 to the program id. The checked cast throws OverflowException for
        // ids above int.MaxValue.
        return new Impegno(
            Key: Impegno.KeyFor(9, 11000000L + progOper, execUtenteId),
            Id: progOper,
            EventType: 9, Kord: 22,
            Text: prefix, Start: start, End: end, AllDay: false,
            CalendarId: 10,
            Color: _palette.ColorForKord(22),
            ExecutorUserId: execUtenteId,
            Subject: prefix
        ) { TargetKord = 22, TargetId = idCesp,
            Intervento = new CalendarInterventoTarget(idCesp, null, checked((int)progOper)) { ActionsEnabled = Cols.IsY(r, "INTERVENTO_AZIONI"), Advanced = true } };
    }
}
