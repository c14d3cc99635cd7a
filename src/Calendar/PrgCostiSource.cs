/*
 * Turns project cost rows into calendar entries of event type 4. Query chooses the plain or grid
 * SQL text, adds a half-open date range and an optional user filter, then maps each Dapper row.
 * Costs carry no time of day, so Map places each one at 9:00 for 30 minutes with a fixed icon and
 * colour. QueryScaduti yields nothing for this source.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Costi di progetto: niente ore, data alle 9:00 + 30 min. Titolo =
/// cod_progetto – descrizione costo; responsabile = utente dell'esecutore
/// (fallback responsabile progetto, PP.ID_RESPONSABILE).
/// </summary>
public sealed class PrgCostiSource : IImpegnoSource
{
    /// <summary>
    /// The text ends with WHERE 1 = 1 so appended filters can start with AND. ID_UTENTE_ESECUTORE
    /// falls back to the project owner when the cost's employee has no user.
    /// </summary>
    private static string Build(bool grid) => """

        SELECT PC.ID_COSTO, PC.DESCR_COSTO, PC.DATA, PP.COD_PROGETTO, PP.ID_RESPONSABILE,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE
        """ + (grid ? GridColumns : "") + """

        FROM PRG_COSTI PC
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PC.ID_PROGETTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PC.ID_DIPENDENTE
        """ + (grid ? GridJoins : "") + """

        WHERE 1 = 1
        """;

    /// <summary>
    /// Costs have no phase, so GridExtras receives "NULL" as its date expression. The leading comma
    /// continues the base select list.
    /// </summary>
    private static readonly string GridColumns = ", " + ScadutiSql.GridExtras("NULL", "PC.DESCR_COSTO")
        + ",\r\n               " + ScadutiSql.UserName("PP.ID_RESPONSABILE") + " AS DESCR_RESPONSABILE,\r\n"
        + "               VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,\r\n               "
        + ScadutiSql.Rif("PP.DESCR_PROGETTO", "PP.COD_PROGETTO")
        + ",\r\n               PTP.DESCR_TIPO_PROGETTO AS TIPO_ITEM, PTC.DESCR_TIPO_COSTO AS DESCR_TIPO_PROMEMORIA";

    private const string GridJoins = """

        LEFT JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PP.ID_TIPO_PROGETTO
        LEFT JOIN PRG_TIPI_COSTO PTC ON PTC.ID_TIPO_COSTO = PC.ID_TIPO_COSTO
        """;

    /// <summary>
    /// Must stay below GridColumns, because static initialisers run in declaration order and
    /// Build(true) reads it.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Grid = Build(true);
    private readonly CalendarPalette _palette;
    public PrgCostiSource(CalendarPalette palette) => _palette = palette;

    public int EventType => 4;
    public string Kind => "prg-costi";

    /// <summary>
    /// An empty list adds no condition. With copiaResp, costs on projects owned by a listed user
    /// are included too.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> u, bool copiaResp = true)
        => u.Count == 0 ? "" : copiaResp
            ? " AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users)"
            : " AND (VUD.ID_UTENTE IN @users)";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var sql = grid ? Grid : Base;
        var o = options.PrgCosti;
        // Nothing is queried unless both Show and Costi are set.
        if (!o.Show || !o.Costi) return [];
        // Half-open range: a cost at exactly @to belongs to the next range.
        var f = sql + " AND PC.DATA < @to AND PC.DATA >= @from" + UserFilter(users, o.CopiaResp);
        return conn.Query(f, new { from, to, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options) => [];

    private Impegno Map(IDictionary<string, object?> r)
    {
        var id = Cols.IntOr(r, "ID_COSTO");
        var uid = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var dt = Cols.Dt(r, "DATA");
        // Only the date part is kept: a cost stored at 17:45 becomes 09:00–09:30 the same day. A
        // NULL DATA gives a null start and end.
        DateTime? s = dt?.Date.AddHours(9), e = s?.AddMinutes(30);
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_COSTO"));
        // Icon 16 and the palette colour for 38 are used for every cost. No lock flag, etag or
        // target is set, unlike activities.
        return new Impegno(Impegno.KeyFor(4, id, uid), id, 4, 38, title,
                s, e, false, 16, _palette.ColorForKord(38), uid, title)
            .WithScadutiColumns(r);
    }
}
