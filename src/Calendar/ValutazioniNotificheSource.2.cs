/*
 * Supplies calendar entries for goods-category valuations due on accounts: one query covers next
 * valuation dates inside a range, the other covers those already overdue. Both share one base SQL,
 * limited to typologies with a positive month frequency and accounts not in state 'C'. Both return
 * nothing when the notification options turn valuation notices off. Each row becomes a 30-minute
 * entry at 09:00 on the due date.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Valutazioni da eseguire per le categorie merce dei conti <para/>
/// - alla data della prossima valutazione<para/>
/// - scadute<para/>
/// </summary>
public sealed class ValutazioniNotificheSource : IImpegnoSource
{
    private readonly CalendarPalette _palette;

    public int EventType => 2;

    public string Kind => "val-notifica";

    public ValutazioniNotificheSource(CalendarPalette palette) => _palette = palette;

    private const string Base = """
        SELECT DISTINCT VCC.ID_CONTO, VCC.ID_CATEGORIA_MERCE, VCC.DATA_NEXT_VAL,
               VT.ID_RESPONSABILE, GA.RAGIONE_SOCIALE, GA.COD_CONTO,
               VT.DESCR_TIPOLOGIA, ACM.DESCR_CATEGORIA_MERCE
        FROM VFO_CONTI_CAT_MERCE VCC
        INNER JOIN ART_CATEGORIE_MERCE ACM ON ACM.ID_CATEGORIA_MERCE = VCC.ID_CATEGORIA_MERCE
        INNER JOIN VFO_TIPOLOGIE VT ON VT.ID_TIPOLOGIA = VCC.ID_TIPOLOGIA
        INNER JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = VCC.ID_CONTO
        LEFT OUTER JOIN VFO_TESTATA_VAL VTV
          ON VTV.ID_CATEGORIA_MERCE = VCC.ID_CATEGORIA_MERCE AND VTV.ID_CONTO = VCC.ID_CONTO
        WHERE VT.FREQUENZA_MESI > 0 AND GA.STATO_CONTO <> 'C'
        """;

    private static string UserFilter(IReadOnlyCollection<int> users) =>
        users.Count == 0 ? "" : " AND VT.ID_RESPONSABILE IN @users";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options)
    {
        if (!options.Notifiche.Show || !options.Notifiche.Val) return [];

        // The range is half-open: a date equal to to belongs to the next range.
        string sql = Base + """ AND VCC.DATA_NEXT_VAL >= @from AND VCC.DATA_NEXT_VAL < @to""" + UserFilter(users);

        return conn.Query(sql, new { from, to, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> users, CalendarOptions options)
    {
        if(!options.Notifiche.Show || !options.Notifiche.Val) return [];
        string sql = Base + """ AND VCC.DATA_NEXT_VAL < @today""" + UserFilter(users);
        // today is cut to midnight, so a valuation due today is not yet overdue.
        return conn.Query(sql, new { today = today.Date, users }).Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    private Impegno Map(IDictionary<string, object?> r)
    {
        int conto = Cols.IntOr(r, "ID_CONTO");
        int cat = Cols.IntOr(r, "ID_CATEGORIA_MERCE");
        // The account goes into the high 32 bits and the category into the low 32. Casting the
        // category to uint stops a negative value from sign-extending over the account bits.
        // Example: account 5, category 3 gives 5·2^32 + 3 = 21474836483.
        long sourceId = ((long)conto << 32) | (uint)cat;
        int? resp = Cols.Integer(r, "ID_RESPONSABILE");
        string title = "Eseguire valutazione";
        // A missing date leaves both Start and End null.
        DateTime? end = Cols.Dt(r, "DATA_NEXT_VAL")?.Date.AddHours(9);
        return new Impegno(
            Key: Impegno.KeyFor(2, sourceId, resp),
            SourceId: sourceId, EventType: 2, KordApp: 25,
            Title: title, Start: end, End: end?.AddMinutes(30),
            AllDay: false, IconIndex: 17, Color: _palette.ColorForKord(25),
            ResourceId: resp,
            Descr: title)
        {
            TargetKord = 25,
            TargetId = conto,
            Responsible = null,
            Reference = Cols.Str(r, "RAGIONE_SOCIALE"),
            ReferenceNumber = Cols.Str(r, "COD_CONTO"),
            ItemType = Cols.Str(r, "DESCR_TIPOLOGIA"),
            ItemDescription = Cols.Str(r, "DESCR_CATEGORIA_MERCE")
        };
    }
}
