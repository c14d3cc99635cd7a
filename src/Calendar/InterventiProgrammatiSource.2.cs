/*
 * Lists scheduled operations that are falling due and have no header in a state other than 'C',
 * and turns them into calendar entries. Both queries add date and user conditions to the shared
 * Base SELECT. Dapper rows are converted to dictionaries and then mapped. Query makes one entry
 * per resource that ExecutorResources.Resolve returns. QueryScaduti uses the executor user
 * directly and adds the executor employee to the key.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Operazioni programmate in scadenza (MAN_PRG_OPERAZIONI) che non hanno ancora una testata aperta.
/// </summary>
public sealed class InterventiProgrammatiSource : IImpegnoSource
{
    private readonly CalendarPalette _palette;

    /// <summary>
    /// This repeats the executor CASE from the SELECT because SQL Server cannot refer to a SELECT
    /// alias in WHERE, so change both together.
    /// </summary>
    private const string ExecutorUser = "CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END";

    public InterventiProgrammatiSource(CalendarPalette palette) => _palette = palette;

    /// <summary>
    /// When IS_FUNCTION is 'N', the executor is the employee in ID_ESECUTORE; otherwise it is the
    /// employees of that function through MSQ_PERS_FUNZIONI, so one operation can return several
    /// rows. The responsible falls back to the raw ID_RESPONSABILE when no user maps to that
    /// employee. NOT EXISTS keeps operations that have no header or only headers in state 'C'.
    /// Bounded repetitions past RIPETI_FINO_A and continuous ones with no due date are dropped.
    /// </summary>
    private static readonly string Base = $@"
        SELECT MPO.ID_PROG_OPERAZIONE, MPO.ID_CESPITE, CA.COD_CESPITE, MPO.DESCR_TITOLO_OPERAZIONE, MPO.NOTE,
               COALESCE(VUDRESP.ID_UTENTE, MPO.ID_RESPONSABILE) AS ID_UTENTE_RESPONSABILE,
               ISNULL(MTO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END AS ID_UTENTE_ESECUTORE,
               CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.ID_DIPENDENTE ELSE VUD1.ID_DIPENDENTE END AS ID_DIPENDENTE_ESECUTORE,
               {InterventiSql.DateAtTime("MPO.DATA_SCADENZA", "MPO.ORA_INIZIO")} AS DATA_START,
               {InterventiSql.DateAtTime("MPO.DATA_SCADENZA", "MPO.ORA_FINE", 30)} AS DATA_END
        FROM MAN_PRG_OPERAZIONI MPO
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MPO.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN MAN_TIPI_OPERAZIONI MTO ON MTO.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPO.ID_ESECUTORE AND MPO.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_PERS_FUNZIONI MPF ON MPO.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = MPO.ID_ESECUTORE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUDRESP ON VUDRESP.ID_DIPENDENTE = MPO.ID_RESPONSABILE
        WHERE MPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9 AND MPO.IS_FATHER = 'N'
          AND NOT EXISTS (SELECT 1 FROM MAN_TESTATA_OPERAZIONI MTOP
                          WHERE MTOP.ID_PROG_OPERAZIONE = MPO.ID_PROG_OPERAZIONE AND MTOP.STATO <> 'C')
          AND MPO.SOSPESO = 'N'
          AND NOT (MPO.RIPETIZIONE = 'Y' AND MPO.RIPETIZIONE_CONTINUA = 'N' AND MPO.DATA_SCADENZA > MPO.RIPETI_FINO_A)
          AND NOT (MPO.RIPETIZIONE = 'Y' AND MPO.RIPETIZIONE_CONTINUA = 'Y' AND MPO.DATA_SCADENZA IS NULL)";

    /// <summary>
    /// Map uses the same 9 for both the key and the entry it builds.
    /// </summary>
    public int EventType => 9;
    public string Kind => "inter-prg";

    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) => u.Count == 0
        ? ""
        : $"\r\n        AND ( {ExecutorUser} IN @users"
          + (copiaResp
            ? " OR MPO.ID_RESPONSABILE IN @users OR VUDRESP.ID_UTENTE IN @users"
            : "")
          + " )";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // Nothing is queried unless interventions are shown and open scheduled ones are enabled.
        if (!options.Inter.Show || !options.Inter.PrgAperti) return Enumerable.Empty<Impegno>();
        // The range is half-open: due dates on or after from and before to.
        string sql = Base + " AND MPO.DATA_SCADENZA >= @from AND MPO.DATA_SCADENZA < @to"
                     + UserFilter(users, options.Inter.CopiaResp);
        return Materialize(conn.Query(sql, new { from, to, users }), users, options.Inter.CopiaResp);
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // today.Date drops the time, so "overdue" means due before midnight today. This path does
        // not check Show or PrgAperti.
        string sql = Base + " AND MPO.DATA_SCADENZA < @today" + UserFilter(users, options.Inter.CopiaResp);
        return conn.Query(sql, new { today = today.Date, users })
            .Select(r => (Dictionary<string, object?>)DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(MapScaduto)
            .DistinctBy(i => i.Key);
    }

    /// <summary>
    /// Each row becomes one Impegno per resource from ExecutorResources.Resolve. DistinctBy keeps
    /// the first entry for each Key, which collapses function rows that map to the same key.
    /// </summary>
    private IEnumerable<Impegno> Materialize(IEnumerable<dynamic> rows, IReadOnlyCollection<int> users,
        bool copiaResp) =>
        rows.Select(r => (Dictionary<string, object?>)DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .SelectMany(r => ExecutorResources.Resolve(
                    Cols.Integer(r, "ID_UTENTE_ESECUTORE"),
                    Cols.Integer(r, "ID_UTENTE_RESPONSABILE"),
                    copiaResp,
                    users)
                .Select(resource => Map(r, resource)))
            .DistinctBy(i => i.Key);

    private Impegno Map(IDictionary<string, object?> r, int? resource)
    {
        long idOp = Cols.IntOr(r, "ID_PROG_OPERAZIONE", 0);
        DateTime? start = Cols.Dt(r, "DATA_START"), end = Cols.Dt(r, "DATA_END");
        // The title joins the asset code, operation title and notes, and it is passed both as the
        // title and as the last constructor argument.
        string title = CalendarText.JoinDash(
            Cols.Str(r, "COD_CESPITE"),
            Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"),
            Cols.Str(r, "NOTE"));
        int cespite = Cols.IntOr(r, "ID_CESPITE", 0);
        // A missing ID_PROG_OPERAZIONE or ID_CESPITE becomes 0. The checked cast throws
        // OverflowException instead of wrapping when the id exceeds the int range. ActionsEnabled
        // comes from INTERVENTO_AZIONI, which the SQL sets to 'N' when CHIUSURA_AUTOMATICA is
        // null.
        return new Impegno(Impegno.KeyFor(9, idOp, resource), idOp,
            9, 22, title, start, end, false,
            10, _palette.ColorForKord(22),
            resource, title)
        {
            TargetKord = 22,
            TargetId = cespite,
            Intervento = new CalendarInterventoTarget(cespite, null, checked((int)idOp))
                { ActionsEnabled = Cols.IsY(r, "INTERVENTO_AZIONI") }
        };
    }

    private Impegno MapScaduto(Dictionary<string, object?> r)
    {
        Impegno impegno = Map(r, Cols.Integer(r, "ID_UTENTE_ESECUTORE"));
        int? dipendente = Cols.Integer(r, "ID_DIPENDENTE_ESECUTORE");
        // Adding the executor employee keeps rows that differ only by employee separate under
        // DistinctBy. A missing employee gives ":dip:none".
        return impegno with { Key = $"{impegno.Key}:dip:{dipendente?.ToString() ?? "none"}" };
    }
}
