/*
 * Produces reminder entries of event type 2 for open project phases: each has a planned start, no
 * end date, notification on and is not suspended. Query returns the phases whose planned start
 * falls in a date range. QueryScaduti returns every such phase planned before today and always
 * uses the extended SQL. The executor is the phase's responsible employee mapped to a user,
 * falling back to the project owner. Map places each reminder at 9:00 for 30 minutes.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Promemoria di fase progetto (tipo 2). Il responsabile è il responsabile di
/// progetto; l'esecutore (da cui prende l'utente) è il responsabile di fase.
/// </summary>
public sealed class PrgNotificheFasiSource : IImpegnoSource
{
    /// <summary>
    /// The fixed WHERE conditions let later filters start with AND. Under standard NULL comparison,
    /// SOSPESA &lt;&gt; 'Y' also drops rows whose SOSPESA is NULL. The extended description shows
    /// only the phase type when the description is NULL or empty, and otherwise "type -
    /// description", with the description cut to 100 characters by the cast.
    /// </summary>
    private static string Build(bool scaduti) => """

        SELECT PF.ID_FASE, PF.DESCR_FASE, PF.DATA_INIZIO_PREV, PP.COD_PROGETTO, PP.ID_RESPONSABILE,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE
        """ + (scaduti ? ", " + ScadutiSql.GridExtras("NULL",
                "CASE WHEN PF.DESCR_FASE IS NULL OR CAST(PF.DESCR_FASE AS NVARCHAR(100)) = '' THEN PTF.DESCR_TIPO_FASE ELSE PTF.DESCR_TIPO_FASE + ' - ' + CAST(PF.DESCR_FASE AS NVARCHAR(100)) END")
            + ",\r\n               VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,\r\n               "
            + ScadutiSql.UserName("PP.ID_RESPONSABILE") + " AS DESCR_RESPONSABILE,\r\n               "
            + ScadutiSql.Rif("PP.DESCR_PROGETTO", "PP.COD_PROGETTO")
            + ",\r\n               PTP.DESCR_TIPO_PROGETTO AS TIPO_ITEM, PTF.DESCR_TIPO_FASE AS DESCR_TIPO_PROMEMORIA" : "") + """

        FROM PRG_FASI PF
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PF.ID_PROGETTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PF.ID_RESPONSABILE
        """ + (scaduti ? """

        LEFT JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        LEFT JOIN PRG_TIPI_FASE PTF ON PTF.ID_TIPO_FASE = PF.ID_TIPO_FASE
        """ : "") + """

        WHERE PF.DATA_INIZIO_PREV IS NOT NULL AND PF.DATA_FINE IS NULL
          AND PF.NOTIFICA = 'Y' AND PF.SOSPESA <> 'Y'
        """;

    // Filtro utenti: responsabile di fase, responsabile di progetto oppure
    // dipendente di un'interfaccia collegata alla fase.
    private static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : """

        AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users
             OR EXISTS (
                 SELECT 1
                 FROM PRG_INTERF_FASI PIF
                 INNER JOIN PRG_INTERFACCE PIN ON PIN.ID_INTERF = PIF.ID_INTERF
                 LEFT JOIN V_UTENTI_DIPENDENTI VUDI ON VUDI.ID_DIPENDENTE = PIN.ID_DIPENDENTE
                 WHERE PIF.ID_FASE = PF.ID_FASE AND VUDI.ID_UTENTE IN @users
             ))
        """;

    /// <summary>
    /// Serves both the grid view and the overdue query, since it carries the extra columns.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Scaduti = Build(true);
    private readonly CalendarPalette _palette;
    public PrgNotificheFasiSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 2;
    public string Kind => "prg-fasi";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var sql = grid ? Scaduti : Base;
        // Checked after choosing the text; nothing is queried unless reminders and project
        // reminders are both enabled.
        if (!options.Notifiche.Show || !options.Notifiche.Prg) return [];
        // Half-open range on the planned start; @to itself is excluded.
        var f = sql + " AND PF.DATA_INIZIO_PREV < @to AND PF.DATA_INIZIO_PREV >= @from"
                + UserFilter(users);
        return conn.Query(f, new { from, to, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // There is no lower bound, so every still-open notified phase planned before today is
        // returned, however old.
        var f = Scaduti + " AND PF.DATA_INIZIO_PREV < @today" + UserFilter(users);
        // Truncating to midnight keeps the result independent of the time of call. A phase planned
        // for today is not yet overdue.
        return conn.Query(f, new { today = today.Date, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    private Impegno Map(IDictionary<string, object?> r)
    {
        var id = Cols.IntOr(r, "ID_FASE");
        var uid = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var dt = Cols.Dt(r, "DATA_INIZIO_PREV");
        // A phase planned for any time on a day shows at 09:00–09:30 that day. A NULL date cannot
        // occur because the SQL excludes it.
        DateTime? s = dt?.Date.AddHours(9), e = s?.AddMinutes(30);
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_FASE"));
        // Every phase reminder uses icon 17 and the palette colour for 38.
        return new Impegno(Impegno.KeyFor(2, id, uid), id, 2, 38, title,
                s, e, false, 17, _palette.ColorForKord(38), uid, title)
            .WithScadutiColumns(r);
    }
}
