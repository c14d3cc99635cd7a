/*
 * Loads memo rows (KORD_APP 43) from DIS_PROMEMORIA for a date window and turns each into an
 * Impegno for the calendar. Query fills the range and users placeholders in the SQL, runs it
 * through Dapper as dynamic rows and hands each row to Map. The palette given to the constructor
 * supplies a fallback colour.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>Kind <b>memo</b> (board note) — <c>DIS_PROMEMORIA</c> rows with <c>KORD_APP = 43</c>.
/// A memo with no <c>MEM_RESOURCES</c> row gets <c>ID_UTENTE_ESECUTORE</c> 0.</summary>
public sealed class MemosSource : IImpegnoSource
{
    private readonly CalendarPalette _palette;
    public int EventType => 7;
    public string Kind => "memo";

    /// <summary>43 = the <i>Memo</i> board-note flavour (<c>DIS_PROMEMORIA.KORD_APP</c>).</summary>
    private const string Sql = """
        SELECT DP.ID_PROMEMORIA, DP.DESCR_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA,
               DP.OPTIONS_DISP, DP.LABEL_COLOR, DP.LOCATION, CAST(DP.MESSAGE AS NVARCHAR(MAX)) AS MESSAGE,
               DP.RECCURENCE_INFO,
               ISNULL(MR.ID_UTENTE, 0) AS ID_UTENTE_ESECUTORE
        FROM DIS_PROMEMORIA DP
        LEFT JOIN MEM_RESOURCES MR ON MR.ID_PROMEMORIA = DP.ID_PROMEMORIA
        WHERE DP.KORD_APP = 43
          /**range**/
          /**users**/
        """;

    public MemosSource(CalendarPalette palette) => _palette = palette;

    private static string UserFilter(IReadOnlyCollection<int> u) =>
        u.Count > 0 ? " AND MR.ID_UTENTE IN @users" : "";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var m = options.Memos;
        // Hidden memos never reach the database.
        if (!m.Show) return [];
        // Recurring memos are kept whatever their dates, since occurrences may fall in the window;
        // others need start before to and end, or start if there is no end, at or after from. With
        // from 1 March, a memo from 28 February to 2 March is kept.
        var sql = Sql.Replace("/**range**/", "AND DP.DATA_INIZIO_PROMEMORIA < @to\r\n                                      AND ( DP.RECCURENCE_INFO IS NOT NULL\r\n                                         OR ISNULL(DP.DATA_FINE_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA) >= @from )")
                     .Replace("/**users**/", UserFilter(users)
                         + OptionSql.OpenClosed(m.Normali, m.Ricorrenti, "DP.RECCURENCE_INFO"));
        // The LEFT JOIN gives one row per holder, so a memo with two holders maps to two items
        // whose keys differ by exec.
        return conn.Query(sql, new { from, to, users }).Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    /// <summary>
    /// Memos are never reported as overdue.
    /// </summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options) => [];

    private Impegno Map(IDictionary<string, object?> r)
    {
        var id = r.IntOr("ID_PROMEMORIA", 0);
        var exec = r.Integer("ID_UTENTE_ESECUTORE");                  // 0 = no holders row
        var start = r.Dt("DATA_INIZIO_PROMEMORIA");
        // A missing end falls back to start, matching the SQL range test.
        var end = r.Dt("DATA_FINE_PROMEMORIA") ?? start;
        var title = r.Str("DESCR_PROMEMORIA");
        // When the label colour yields no hex, the palette colour for kind 43 is used.
        var color = ColorUtil.PlainRgbToHexOrNull(r.Integer("LABEL_COLOR")) ?? _palette.ColorForKord(43);
        var location = r.Str("LOCATION");
        // Line breaks become spaces so the note stays on one line.
        var note = r.Str("MESSAGE")?.Replace('\r', ' ').Replace('\n', ' ');

        var allDay = Impegno.IsAllDay(r);
        var recurrenceRule = RecurrenceBlob.ToRRule(r.TryGetValue("RECCURENCE_INFO", out var rec) ? rec as byte[] : null);
        end = Impegno.NormalizeRecurringAllDayEnd(start, end, allDay, recurrenceRule);

        // The etag reads the raw date columns, so a missing end stays null there instead of taking
        // start.
        return new(Impegno.KeyFor(7, id, exec), id, 7, 43, title, start, end, allDay,
            3, color, exec, title) { Location = string.IsNullOrWhiteSpace(location) ? null : location,
            Note = string.IsNullOrWhiteSpace(note) ? null : note, RecurrenceRule = recurrenceRule,
            Etag = ImpegnoEtags.Memo(r.Dt("DATA_INIZIO_PROMEMORIA"), r.Dt("DATA_FINE_PROMEMORIA"), r.Integer("OPTIONS_DISP"), recurrenceRule) };
    }
}
