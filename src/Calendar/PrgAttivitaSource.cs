/*
 * Turns project activity rows into calendar entries of event type 3. Query picks one of two
 * prebuilt SQL texts, with or without the extra grid columns and joins. It then appends a date
 * range, a planned/done filter and an optional user filter, runs the result through Dapper and
 * maps each row with Map. The executor's user id falls back to the project owner inside the SQL.
 * QueryScaduti yields nothing for this source.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Attività progetto. Titolo = cod_progetto – tipo – descrizione; responsabile =
/// utente dell'esecutore (fallback responsabile progetto), icona da PROGRAMMATA
/// (14/15); estensioni griglia.
/// </summary>
public sealed class PrgAttivitaSource : IImpegnoSource
{
    /// <summary>
    /// The text ends with WHERE 1 = 1 so every appended filter can start with AND. Each raw-string
    /// fragment begins with a blank line, which keeps the pieces on separate lines when they are
    /// concatenated. ICONA is 14 only for PROGRAMMATA = 'Y'; any other value, NULL included, gives
    /// 15. COLORE stays NULL unless the activity type has COLORE_SPECIFICO = 'Y'.
    /// </summary>
    private static string Build(bool grid) => """

        SELECT PA.ID_ATTIVITA, PA.ID_PROGETTO, PA.DESCR_ATTIVITA, PA.DATA_ATTIVITA, PA.ORA_INIZIO, PA.ORA_FINE, PA.PROGRAMMATA,
               PP.COD_PROGETTO, PP.ID_RESPONSABILE, PP.ID_CONTO, PTA.DESCR_TIPO_ATTIVITA,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE,
               CASE WHEN PA.PROGRAMMATA = 'Y' THEN 14 ELSE 15 END AS ICONA,
               CASE WHEN PTA.COLORE_SPECIFICO = 'Y' THEN PTA.COLORE END AS COLORE
        """ + (grid ? GridColumns : "") + """

        FROM PRG_ATTIVITA PA
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PA.ID_PROGETTO
        LEFT JOIN PRG_TIPI_ATTIVITA PTA ON PTA.ID_TIPO_ATTIVITA = PA.ID_TIPO_ATTIVITA
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PA.ID_DIPENDENTE
        """ + (grid ? GridJoins : "") + """

        WHERE 1 = 1
        """;

    /// <summary>
    /// Starts with a comma because the base select list ends without one. PF.DATA_INIZIO only
    /// resolves together with GridJoins, and Build adds both only when grid is true. PROPOSEDBY
    /// takes one name, ordered by ID_DIPENDENTE, when the inserting user maps to several personnel
    /// rows, and is NULL when there is none.
    /// </summary>
    private static readonly string GridColumns = ", " + ScadutiSql.GridExtras("PF.DATA_INIZIO", "PA.DESCR_ATTIVITA")
        + ",\r\n               " + ScadutiSql.UserName("PP.ID_RESPONSABILE") + " AS DESCR_RESPONSABILE,\r\n"
        + "               (SELECT TOP 1 PA1.COGNOME + ' ' + PA1.NOME FROM PER_ANAGRAFICA PA1\r\n"
        + "                 WHERE PA1.ID_UTENTE = PA.ID_UTENTE_INS ORDER BY PA1.ID_DIPENDENTE) AS PROPOSEDBY,\r\n"
        + "               VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,\r\n               "
        + ScadutiSql.Rif("PP.DESCR_PROGETTO", "PP.COD_PROGETTO")
        + ",\r\n               PTP.DESCR_TIPO_PROGETTO AS TIPO_ITEM, PTA.DESCR_TIPO_ATTIVITA AS DESCR_TIPO_PROMEMORIA";

    private const string GridJoins = """

        LEFT JOIN PRG_FASI PF ON PF.ID_FASE = PA.ID_FASE
        LEFT JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        """;

    /// <summary>
    /// Static readonly fields initialise in declaration order, so Grid must stay below GridColumns.
    /// Moved above it, the concatenation would see null and silently drop the grid columns.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Grid = Build(true);
    private readonly CalendarPalette _palette;
    public PrgAttivitaSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 3;
    public string Kind => "prg-attivita";

    /// <summary>
    /// An empty list adds no condition, so every user's activities are returned. With copiaResp,
    /// activities on projects owned by a listed user are included as well.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = true)
        => u.Count == 0 ? "" : copiaResp
            ? " AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users)"
            : " AND (VUD.ID_UTENTE IN @users)";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var sql = grid ? Grid : Base;
        var o = options.PrgAtt;
        // Returns early without touching the database when the source is hidden or when neither
        // planned nor done activities are requested.
        if (!o.Show || (!o.Prev && !o.Cons)) return [];
        // (false, false) cannot reach this switch, so the discard arm means done-only. Both flags
        // set means no filter.
        var statoFilter = (o.Prev, o.Cons) switch
        {
            (true, true) => "",
            (true, false) => " AND PA.PROGRAMMATA = 'Y'",
            _ => " AND ISNULL(PA.PROGRAMMATA, 'N') <> 'Y'",
        };
        // The range is half-open: from 00:00 on the 1st of a month to 00:00 on the 1st of the next
        // covers the whole last day but not the next month's first midnight.
        var f = sql + " AND PA.DATA_ATTIVITA < @to AND PA.DATA_ATTIVITA >= @from"
                + statoFilter + UserFilter(users, o.CopiaResp);
        // Dapper's non-generic Query yields rows that implement IDictionary<string, object>, which
        // the cast relies on. Select is deferred, so rows are mapped only when the result is
        // enumerated.
        return conn.Query(f, new { from, to, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options) => [];

    private Impegno Map(IDictionary<string, object?> r)
    {
        var id = Cols.IntOr(r, "ID_ATTIVITA");
        var uid = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var (s, e) = EventTime.Combine(r, "DATA_ATTIVITA", "ORA_INIZIO", "ORA_FINE");
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_PROGETTO"),
            Cols.Str(r, "DESCR_TIPO_ATTIVITA"), Cols.Str(r, "DESCR_ATTIVITA"));
        // COLORE (tipo attività, se specifico) è in PLAIN, non OLE → conversione dedicata.
        var color = ColorUtil.PlainRgbToHexOrNull(Cols.Integer(r, "COLORE"))
                    ?? _palette.ColorForKord(38);
        var i = new Impegno(Impegno.KeyFor(3, id, uid), id, 3, 38, title,
            s, e, false, Cols.IntOr(r, "ICONA", 15), color, uid, title)
        {
            InsUserId = Cols.Integer(r, "ID_RESPONSABILE"),
            TargetKord = 38,
            TargetId = Cols.IntOr(r, "ID_PROGETTO"),
            ProjectContoId = (Cols.Integer(r, "ID_CONTO") is > 0 and var c) ? c : null,
            Locked = !string.Equals(Cols.Str(r, "PROGRAMMATA")?.Trim(), "Y",
                             StringComparison.OrdinalIgnoreCase),
            Etag = ImpegnoEtags.PrgAttivita(
                Cols.Dt(r, "DATA_ATTIVITA"), Cols.Dbl(r, "ORA_INIZIO"),
                Cols.Dbl(r, "ORA_FINE"), Cols.Str(r, "PROGRAMMATA")),
        };
        // Called in both modes; the row carries the extra columns only when grid was requested.
        return i.WithScadutiColumns(r);
    }
}
