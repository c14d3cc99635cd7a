/*
 * Turns each account and goods-category pair that has an evaluation due into a calendar entry of
 * event type 2. Query returns the entries whose next-evaluation date falls in the window [from,
 * to), and QueryScaduti returns those dated before today, always with the grid columns. Both
 * return nothing when notifications or evaluation notifications are turned off in the options.
 * Both narrow the results to the given responsible users only when that list is non-empty. The SQL
 * text is built once when the type loads, and Map shapes each row into a 30-minute entry at 09:00.
 */
using System.Data;
using Syrilio.Common;
using System.Linq;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Sorgente 2 — valutazioni da eseguire.</summary>
public sealed class ValutazioniNotificheSource : IImpegnoSource
{
    public ValutazioniNotificheSource(CalendarPalette palette) => _palette = palette;

    private readonly CalendarPalette _palette;
    public int EventType => 2;
    public string Kind => "val-notifica";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        // When grid is true, the richer statement is used, which also selects the responsible
        // user's name and the grid extras.
        var sql = grid ? Scaduti : Base;
        if (!options.Notifiche.Show || !options.Notifiche.Val) return [];
        // The window is half-open: a date equal to from is included and one equal to to is not.
        // Dapper expands the users collection into the IN list.
        sql += " AND VCC.DATA_NEXT_VAL >= @from AND VCC.DATA_NEXT_VAL < @to" + UserFilter(users);
        return conn.Query<dynamic>(sql, new { from, to, users })
                   .Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options)
    {
        if (!options.Notifiche.Show || !options.Notifiche.Val) return [];
        // today is truncated to midnight, so an evaluation due today is not counted as overdue
        // yet.
        var sql = Scaduti + " AND VCC.DATA_NEXT_VAL < @today" + UserFilter(users);
        return conn.Query<dynamic>(sql, new { today = today.Date, users })
                   .Select(r => Map(((IDictionary<string, object?>)r).AsDict()));
    }

    // idkey = ((long)ID_CONTO<<32) | ID_CATEGORIA_MERCE
    private Impegno Map(IDictionary<string, object?> r)
    {
        var conto = r.IntOr("ID_CONTO");
        var cat = r.IntOr("ID_CATEGORIA_MERCE");
        // Casting to uint first keeps a negative value from sign-extending into the high half. For
        // example, conto 5 and cat 3 give 5·2³² + 3 = 21474836483.
        var uid = ((long)(uint)conto << 32) | (uint)cat;
        int? userId = r.Integer("ID_RESPONSABILE");
        const string testo = "Eseguire valutazione";

        // The due date is moved to 09:00, and the entry ends at 09:30. When there is no date, both
        // the start and the end stay null.
        var data = r.Dt("DATA_NEXT_VAL")
                    ?.Date.AddHours(9) is { } d ? (DateTime?)d : null;
        // The key combines event type 2, the pair identifier and the responsible user. TargetId is
        // the account, not the pair.
        return new Impegno(Impegno.KeyFor(2, uid, userId), uid, 2, 25, testo,
            data, data?.AddMinutes(30), false, 17, _palette.ColorForKord(25), userId, testo)
        { TargetKord = 25, TargetId = conto }.WithScadutiColumns(r);   // target per l'apertura della scheda da cui nasce
    }

    /// <summary>
    /// The WHERE clause keeps only typologies with a positive month frequency and accounts whose
    /// state is not 'C'. DISTINCT folds duplicate rows produced by the joins.
    /// </summary>
    private static string Build(bool scaduti) => $@"
        SELECT DISTINCT VCC.ID_CONTO, VCC.ID_CATEGORIA_MERCE, VCC.DATA_NEXT_VAL,
               VT.ID_RESPONSABILE, {ScadutiSql.Rif("GA.RAGIONE_SOCIALE", "GA.COD_CONTO")},
               VT.DESCR_TIPOLOGIA AS TIPO_ITEM, ACM.DESCR_CATEGORIA_MERCE AS DESCR_ITEM" +
        (scaduti ? $@",
               {ScadutiSql.UserName("VT.ID_RESPONSABILE")} AS DESCR_RESPONSABILE, " +
                $"{ScadutiSql.GridExtras("NULL", "N'Eseguire valutazione'")}" : "") + @"
        FROM VFO_CONTI_CAT_MERCE VCC
        INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = VCC.ID_CATEGORIA_MERCE
        INNER JOIN VFO_TIPOLOGIE VT ON VT.ID_TIPOLOGIA = VCC.ID_TIPOLOGIA
        INNER JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = VCC.ID_CONTO
        LEFT OUTER JOIN VFO_TESTATA_VAL VTV
          ON VTV.ID_CATEGORIA_MERCE = VCC.ID_CATEGORIA_MERCE AND VTV.ID_CONTO = VCC.ID_CONTO
        WHERE VT.FREQUENZA_MESI > 0 AND GA.STATO_CONTO <> 'C'";

    /// <summary>
    /// Both statements end with an open WHERE clause, so callers can append more AND conditions to
    /// them.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Scaduti = Build(true);

    /// <summary>
    /// An empty list means no filter on users, and it also keeps an empty IN list out of the SQL.
    /// </summary>
    private static string UserFilter(IReadOnlyCollection<int> users) =>
        users.Count == 0 ? "" : " AND VT.ID_RESPONSABILE IN @users";
}
