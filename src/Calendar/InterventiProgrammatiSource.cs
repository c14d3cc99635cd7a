/*
 * Lists open planned maintenance operations that are due in a calendar window or already overdue,
 * and turns each row into calendar entries. Base builds the shared SELECT, optionally with extra
 * columns and joins for the overdue/grid variant. UserFilter appends the assignee filter, and
 * Query or QueryScaduti add the date condition and run the SQL through Dapper. Rows then go either
 * to ExecutorResources.PerMember or to Materialize, and both paths build entries through Map.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using static Syrilio.Common.Cols;

namespace Syrilio.Calendar;

/// <summary>Intervento programmato aperto: MAN_PRG_OPERAZIONI in scadenza nella finestra.</summary>
public sealed class InterventiProgrammatiSource : IImpegnoSource
{
    // Esecutore come classic: in funzione ⇒ il dipendente capofunzione,
    // non l’utente collegato alla funzione (MSQ_PERS_FUNZIONI prima di join-are V_UTENTI_DIPENDENTI).
    private const string ExecutorUser =
        "CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.ID_UTENTE ELSE VUD1.ID_UTENTE END";

    private readonly CalendarPalette _palette;
    public InterventiProgrammatiSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 9;
    public string Kind => "inter-prg";

    /// <summary>
    /// Keeps only open rows: there is no linked MAN_TESTATA_OPERAZIONI header with STATO other than
    /// 'C', the row is not suspended and not a parent, and a repetition is still within
    /// RIPETI_FINO_A or, if continuous, has a due date. Function executors come through
    /// MSQ_PERS_FUNZIONI, so one operation can yield one row per matching member.
    /// </summary>
    internal static string Base(bool filterUsers, bool scaduti = false) => $@"
        SELECT MPO.ID_PROG_OPERAZIONE, MPO.ID_CESPITE, CA.COD_CESPITE, MPO.DESCR_TITOLO_OPERAZIONE, MPO.NOTE,
               {ScadutiSql.ResponsibleUser("MPO", filterUsers)} AS ID_UTENTE_RESPONSABILE,
               ISNULL(MTO.CHIUSURA_AUTOMATICA, 'N') AS INTERVENTO_AZIONI,
               {ExecutorUser} AS ID_UTENTE_ESECUTORE,
               CASE WHEN MPO.IS_FUNCTION = 'N' THEN VUD.ID_DIPENDENTE ELSE VUD1.ID_DIPENDENTE END AS ID_DIPENDENTE_ESECUTORE,
               {InterventiSql.DateAtTime("MPO.DATA_SCADENZA", "MPO.ORA_INIZIO", 0)} AS DATA_START,
               {InterventiSql.DateAtTime("MPO.DATA_SCADENZA", "MPO.ORA_FINE", 30)} AS DATA_END{(scaduti ? ScadutiColumns : "")}
        FROM MAN_PRG_OPERAZIONI MPO
        INNER JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MPO.ID_CESPITE
        INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
        INNER JOIN MAN_TIPI_OPERAZIONI MTO ON MTO.ID_TIPO_OPERAZIONE = MPO.ID_TIPO_OPERAZIONE
        INNER JOIN CES_TAB_STATI CTS ON CTS.ID_STATO_CESPITE = CA.ID_STATO_CESPITE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MPO.ID_ESECUTORE AND MPO.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_PERS_FUNZIONI MPF ON MPO.IS_FUNCTION = 'Y' AND MPF.ID_FUNZIONE = MPO.ID_ESECUTORE
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_DIPENDENTE = MPF.ID_DIPENDENTE{(scaduti ? ScadutiJoins : "")}
        WHERE MPO.NOTIFICA_SCADENZA = 'Y' AND CA.ID_STATO_CESPITE <> 9 AND MPO.IS_FATHER = 'N'
          AND NOT EXISTS (SELECT 1 FROM MAN_TESTATA_OPERAZIONI MTOP
                          WHERE MTOP.ID_PROG_OPERAZIONE = MPO.ID_PROG_OPERAZIONE AND MTOP.STATO <> 'C')
          AND MPO.SOSPESO = 'N'
          AND NOT (MPO.RIPETIZIONE = 'Y' AND MPO.RIPETIZIONE_CONTINUA = 'N' AND MPO.DATA_SCADENZA > MPO.RIPETI_FINO_A)
          AND NOT (MPO.RIPETIZIONE = 'Y' AND MPO.RIPETIZIONE_CONTINUA = 'Y' AND MPO.DATA_SCADENZA IS NULL)";

    // Filtro incaricati come classic all-in (l’utente esecutore OPPURE il responsabile).
    internal static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = false) => u.Count == 0 ? "" : $@"
        AND ( {ExecutorUser} IN @users{(copiaResp ? $" OR {ScadutiSql.ResponsibleVisible("MPO")}" : "")} )";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        // Nothing is queried unless interventions are shown and the open-planned quadrant is
        // enabled.
        if (!options.Inter.Show || !options.Inter.PrgAperti) return Enumerable.Empty<Impegno>();
        // The window is half-open, so an operation due exactly at @to falls in the next window. An
        // empty users list adds no filter and returns everyone's operations.
        var sql = Base(users.Count > 0, grid) + " AND MPO.DATA_SCADENZA >= @from AND MPO.DATA_SCADENZA < @to" + UserFilter(users, options.Inter.CopiaResp);
        var rows = conn.Query(sql, new { from, to, users });
        // The grid flag also adds the extended columns, and grid rows bypass Materialize.
        return grid ? ExecutorResources.PerMember(rows, Map) : Materialize(rows, users, options.Inter.CopiaResp);
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // Overdue means due before today's midnight, with no lower bound.
        var sql = Base(users.Count > 0, scaduti: true) + " AND MPO.DATA_SCADENZA < @today" + UserFilter(users, options.Inter.CopiaResp);
        var rows = conn.Query(sql, new { today = today.Date, users });
        return ExecutorResources.PerMember(rows, Map);
    }

    private IEnumerable<Impegno> Materialize(IEnumerable<dynamic> rows, IReadOnlyCollection<int> users, bool copiaResp)
    {
        // SelectMany emits one entry per resource returned by ExecutorResources.Resolve; a row for
        // which it returns nothing is dropped.
        var list = rows.Select(r => ((IDictionary<string, object?>)r).AsDict()).SelectMany(r =>
            ExecutorResources.Resolve(Cols.Integer(r, "ID_UTENTE_ESECUTORE"), Cols.Integer(r, "ID_UTENTE_RESPONSABILE"), copiaResp, users).Select(resource => Map(r, resource)));
        // DistinctBy keeps the first entry for each key, so rows repeated by the member join that
        // map to the same key appear once.
        return list.DistinctBy(i => i.Key);
    }

    private Impegno Map(IDictionary<string, object?> r, int? resource)
    {
        var id = Cols.IntOr(r, "ID_PROG_OPERAZIONE");
        var from = Cols.Dt(r, "DATA_START");
        var to = Cols.Dt(r, "DATA_END");
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_CESPITE"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"), Cols.Str(r, "NOTE"));
        var cespite = Cols.IntOr(r, "ID_CESPITE");
        var impegno = new Impegno(Impegno.KeyFor(9, id, resource), id, 9, 22, title, from, to, false, 10,
            _palette.ColorForKord(22), resource, title)
        {
            TargetKord = 22, TargetId = cespite,
            Intervento = new CalendarInterventoTarget(cespite, null, id)   // prg: id = operazione
            {
                ActionsEnabled = Cols.IsY(r, "INTERVENTO_AZIONI")
            }
        };
        return Syrilio.Calendar.ScadutiColumns.WithScadutiColumns(impegno, r);
    }

    /// <summary>
    /// The leading comma is needed because Base splices this straight after the DATA_END alias.
    /// </summary>
    private static readonly string ScadutiColumns = $@", {ScadutiSql.GridExtras("NULL", "MPO.DESCR_TITOLO_OPERAZIONE")},
               {ScadutiSql.Esecutore("MPO.IS_FUNCTION")} AS DESCR_ESECUTORE,
               {ScadutiSql.ResponsibleLabel("MPO")} AS DESCR_RESPONSABILE,
               {ScadutiSql.CespiteColumns("CA")}, MTO.DESCR_TIPO_OPERAZIONE AS DESCR_TIPO_PROMEMORIA";

    /// <summary>
    /// The leading line break keeps the extra joins on their own line after the last join in Base.
    /// </summary>
    private static readonly string ScadutiJoins =
        $"\r\n        LEFT OUTER JOIN MSQ_FUNZIONI MF1 ON MPO.IS_FUNCTION = 'Y' AND MF1.ID_FUNZIONE = MPO.ID_ESECUTORE{ScadutiSql.UbicazioneJoin("CA")}";
}

/// <summary>SQL condiviso degli interventi (classic: DATE_AT_TIME della funzione SQL).</summary>
internal static class InterventiSql
{
    /// <summary>
    /// Data + ora in minuti (ora null ⇒ 09:30 oppure 09:00, come classic).
    /// Attenzione: un DATETIME ha “tick”, quindi data e ora vanno ricomposte
    /// in valore di data *puro* (la mezzanotte del giorno) prima di sommare
    /// i minuti — diversamente 9:30 o mezzogiorno cadrebbero, o meno, del giorno prima.
    /// </summary>
    public static string DateAtTime(string dateCol, string timeCol, int minutesWhenNull = 0)
    {
        // Casting a datetime to float gives days with the time as a fraction; FLOOR then leaves
        // midnight of that day.
        var day = $"CAST(FLOOR(CAST({dateCol} AS FLOAT)) AS DATETIME)";
        // Only the hour and minute of the time column are added, so 14:45:50 becomes 14:45 on that
        // day.
        var at = $"DATEADD(minute, DATEPART(minute, {timeCol}), DATEADD(hour, DATEPART(hour, {timeCol}), {day}))";
        // 540 minutes is 09:00; with minutesWhenNull set to 30, a missing time gives 09:30.
        var def = $"DATEADD(minute, {540 + minutesWhenNull}, {day})";
        return $"CASE WHEN {timeCol} IS NULL THEN {def} ELSE {at} END";
    }
}
