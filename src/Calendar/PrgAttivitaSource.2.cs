/*
 * Two calendar sources turn project activities and project costs into Impegno entries for a date
 * window. Each reads its page flags from CalendarOptions and returns nothing when the page is off.
 * Otherwise it appends optional SQL fragments to a base query and maps each row to an Impegno
 * keyed by event type, row id and executor user. The executor is the employee's linked user, or
 * the project manager when no user is linked. Neither source yields anything for the overdue
 * query.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Impegni da attività di progetto: esecutore = addetto o, in sua assenza, il responsabile;
/// modificabili solo le attività programmate.</summary>
public sealed class PrgAttivitaSource(CalendarPalette palette) : IImpegnoSource
{
    public int EventType => 3;
    public string Kind => "prg-attivita";

    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = true) =>
        u.Count == 0 ? "" : copiaResp ? " AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users)" : " AND (VUD.ID_UTENTE IN @users)";

    /// <summary>
    /// WHERE 1 = 1 lets every filter be appended as an AND fragment. ICONA is 14 when PROGRAMMATA
    /// is 'Y' and 15 otherwise. COLORE is NULL unless the activity type has COLORE_SPECIFICO 'Y'.
    /// </summary>
    private const string Base = """
        SELECT PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA, PA.ORA_INIZIO, PA.ORA_FINE, PA.PROGRAMMATA,
               PP.COD_PROGETTO, PP.ID_RESPONSABILE, PTA.DESCR_TIPO_ATTIVITA,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE,
               CASE WHEN PA.PROGRAMMATA = 'Y' THEN 14 ELSE 15 END AS ICONA,
               CASE WHEN PTA.COLORE_SPECIFICO = 'Y' THEN PTA.COLORE END AS COLORE
        FROM PRG_ATTIVITA PA
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PA.ID_PROGETTO
        LEFT JOIN PRG_TIPI_ATTIVITA PTA ON PTA.ID_TIPO_ATTIVITA = PA.ID_TIPO_ATTIVITA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
        WHERE 1 = 1
        """;

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var page = options.PrgAtt;
        if (!page.Show || (!page.Prev && !page.Cons)) return Enumerable.Empty<Impegno>();
        // Both flags set means no filter. Only Prev means scheduled ('Y'). Only Cons means not
        // scheduled (anything but 'Y', NULL included).
        var tipo = (page.Prev, page.Cons) switch { (true, true) => "", (true, false) => " AND PA.PROGRAMMATA = 'Y'", _ => " AND ISNULL(PA.PROGRAMMATA, 'N') <> 'Y'" };
        // Half-open window: DATA_ATTIVITA from @from inclusive to @to exclusive.
        const string windowed = Base + " AND PA.DATA_ATTIVITA < @to AND PA.DATA_ATTIVITA >= @from";
        var rows = conn.Query(windowed + tipo + UserFilter(users, page.CopiaResp),
            new { from, to, users });
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object>)r).AsDict();
            var id = Cols.IntOr(row, "ID_ATTIVITA", 0);
            var addetto = Cols.Integer(row, "ID_UTENTE_ESECUTORE");
            var (start, end) = EventTime.Combine(row, "DATA_ATTIVITA", "ORA_INIZIO", "ORA_FINE");
            var title = CalendarText.JoinDash(Cols.Str(row, "COD_PROGETTO"), Cols.Str(row, "DESCR_TIPO_ATTIVITA"), Cols.Str(row, "DESCR_ATTIVITA"));
            // Without a type-specific color, the palette color for 38 is used.
            var colore = ColorUtil.PlainRgbToHexOrNull(Cols.Integer(row, "COLORE")) ?? palette.ColorForKord(38);
            // A trimmed, case-insensitive 'Y' marks the activity as scheduled. Anything else, NULL
            // included, makes it locked.
            var programmata = string.Equals(Cols.Str(row, "PROGRAMMATA")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            // The etag covers the date, the start and end hours and PROGRAMMATA, so a change to
            // any of these alters it.
            return new Impegno(Impegno.KeyFor(3, id, addetto), id, 3, 38, title, start, end, false, Cols.IntOr(row, "ICONA", 15), colore, addetto, title)
            {
                TargetKord = 38, TargetId = Cols.IntOr(row, "ID_PROGETTO", 0),
                Locked = !programmata,
                Etag = ImpegnoEtags.PrgAttivita(Cols.Dt(row, "DATA_ATTIVITA"), Cols.Dbl(row, "ORA_INIZIO"), Cols.Dbl(row, "ORA_FINE"), Cols.Str(row, "PROGRAMMATA")),
            };
        });
    }

    /// <summary>
    /// Activities produce no overdue entries.
    /// </summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options) => Enumerable.Empty<Impegno>();
}

/// <summary>Impegni da costi di progetto: il costo non porta ora né durata, quindi slot 09:00 di 30 minuti.</summary>
public sealed class PrgCostiSource(CalendarPalette palette) : IImpegnoSource
{
    public int EventType => 4;
    public string Kind => "prg-costi";

    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = true) =>
        u.Count == 0 ? "" : copiaResp ? " AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users)" : " AND (VUD.ID_UTENTE IN @users)";

    private const string Base = """
        SELECT PC.ID_COSTO, PC.DESCR_COSTO, PC.DATA, PP.COD_PROGETTO, PP.ID_RESPONSABILE,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE
        FROM PRG_COSTI PC
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PC.ID_PROGETTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PC.ID_DIPENDENTE
        WHERE 1 = 1
        """;

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var page = options.PrgCosti;
        // Cost entries appear only when both Show and Costi are set.
        if (!page.Show || !page.Costi) return Enumerable.Empty<Impegno>();
        const string windowed = Base + " AND PC.DATA < @to AND PC.DATA >= @from";
        var rows = conn.Query(windowed + UserFilter(users, page.CopiaResp),
            new { from, to, users });
        return rows.Select(r =>
        {
            var row = ((IDictionary<string, object>)r).AsDict();
            var id = Cols.IntOr(row, "ID_COSTO", 0);
            var addetto = Cols.Integer(row, "ID_UTENTE_ESECUTORE");
            var data = Cols.Dt(row, "DATA");
            // Costs carry only a day, and .Date drops any time, so a cost stamped 15:40 becomes
            // 09:00 to 09:30 that day. A NULL DATA leaves both ends null.
            DateTime? start = data?.Date.AddHours(9);
            DateTime? end = start?.AddMinutes(30);
            var title = CalendarText.JoinDash(Cols.Str(row, "COD_PROGETTO"), Cols.Str(row, "DESCR_COSTO"));
            // Every cost gets icon 16 and the palette color for 38, and none is all-day.
            return new Impegno(Impegno.KeyFor(4, id, addetto), id, 4, 38, title, start, end, false, 16, palette.ColorForKord(38), addetto, title);
        });
    }

    /// <summary>
    /// Costs produce no overdue entries.
    /// </summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options) => Enumerable.Empty<Impegno>();
}
