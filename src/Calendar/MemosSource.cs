/*
 * Reads memos of application 43 that fall in a time window, together with their recipients, and
 * turns each result row into a calendar entry. Query fills the range and user placeholders of a
 * prebuilt SQL text and runs it. It then loads recipients and their names for the returned memo
 * ids in batches, and Map attaches them to each entry. The main query LEFT JOINs MEM_RESOURCES, so
 * a memo with three recipients yields three rows, each with its own executor id, while a memo with
 * no recipients yields one row with executor 0. The overdue query always returns an empty list for
 * memos.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Memo e promemoria (tabella <c>DIS_PROMEMORIA</c>, kord_app=43). I destinatari stanno in
/// <c>MEM_RESOURCES</c> (ID_UTENTE): un memo può avere più destinatari, e compare nel calendario di ciascuno.
/// Colore dal salvato <c>LABEL_COLOR</c>; altrimenti suggerito dal palette sull'id 43.
/// </summary>
public sealed class MemosSource : IImpegnoSource
{
    /// <summary>
    /// Used only to pick a fallback colour when a memo has no stored colour.
    /// </summary>
    private readonly CalendarPalette _palette;
    /// <summary>
    /// Largest number of memo ids put in one IN list of the recipient lookup; for example, 4500 ids
    /// run as three queries of 2000, 2000 and 500.
    /// </summary>
    private const int Chunk = 2000;
    public int EventType => 7;
    public string Kind => "memo";

    /// <summary>Colonne extra della griglia memo: chiusura e descrizione, responsabile, proponente ed esecutore.</summary>
    private static readonly string GridColumns =
        ", " + ScadutiSql.GridExtras("DP.DATA_CHIUSURA", "DP.DESCR_PROMEMORIA") + ",\r\n" +
        "               " + ScadutiSql.UserName("DP.ID_UTENTE_INS") + " AS DESCR_RESPONSABILE,\r\n" +
        "               " + ScadutiSql.UserName("DP.ID_UTENTE_INS") + " AS PROPOSEDBY,\r\n" +
        "               (SELECT TOP 1 V.DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI V\r\n" +
        "                 WHERE V.ID_UTENTE = MR.ID_UTENTE ORDER BY V.ID_DIPENDENTE) AS DESCR_ESECUTORE";

    /// <summary>
    /// Static initializers run in text order, so GridColumns must stay declared above these fields.
    /// If it were moved below, Build(true) would concatenate a null string and the grid columns
    /// would silently go missing.
    /// </summary>
    private static readonly string Base = Build(false);
    private static readonly string Grid = Build(true);

    public MemosSource(CalendarPalette palette) => _palette = palette;

    /// <summary>Query dei memo con i segnaposto di finestra e utenti; con <paramref name="grid"/> aggiunge le
    /// colonne della griglia.</summary>
    private static string Build(bool grid) => @"
        SELECT DP.ID_PROMEMORIA, DP.DESCR_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA,
               DP.OPTIONS_DISP, DP.LABEL_COLOR, DP.LOCATION, CAST(DP.MESSAGE AS NVARCHAR(MAX)) AS MESSAGE,
               DP.RECCURENCE_INFO, DP.ID_UTENTE_INS,
               ISNULL(MR.ID_UTENTE, 0) AS ID_UTENTE_ESECUTORE" + (grid ? GridColumns : "") + @"
        FROM DIS_PROMEMORIA DP
        LEFT JOIN MEM_RESOURCES MR ON MR.ID_PROMEMORIA = DP.ID_PROMEMORIA
        WHERE DP.KORD_APP = 43
          /**range**/
          /**users**/";

    /// <summary>Memo destinati agli utenti visibili; nessun filtro se l'elenco è vuoto.</summary>
    private static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : " AND MR.ID_UTENTE IN @users";

    /// <inheritdoc cref="IImpegnoSource.Query"/>
    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        // When memos are hidden, no query runs at all.
        MemoOptions memo = options.Memos;
        if (!memo.Show) return [];
        // Filtro per finestra: inizio prima di @to e fine (o inizio) ≥ @from; i ricorrenti non si escludono per data.
        string sql = (grid ? Grid : Base)
            .Replace("/**range**/", "AND DP.DATA_INIZIO_PROMEMORIA < @to\r\n" +
                                    "                                      AND ( DP.RECCURENCE_INFO IS NOT NULL\r\n" +
                                    "                                         OR ISNULL(DP.DATA_FINE_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA) >= @from )")
            .Replace("/**users**/", UserFilter(users) + OptionSql.OpenClosed(memo.Normali, memo.Ricorrenti, "DP.RECCURENCE_INFO"));
        // Each dynamic row becomes a dictionary, and the list is materialized because the rows are
        // read twice: once for their ids and once for mapping.
        List<Dictionary<string, object?>> rows = conn.Query(sql, new { from, to, users })
            .Select(r => ((IDictionary<string, object?>)r).AsDict()).ToList();
        // The ids repeat for memos with several recipients. RecipientsOf removes duplicates and
        // non-positive ids, so each memo is looked up once.
        var (recipients, names) = RecipientsOf(conn, rows.Select(r => r.IntOr("ID_PROMEMORIA", 0)));
        // Mapping is deferred until the caller enumerates the result. Map does not touch the
        // connection.
        return rows.Select(r => Map(r, recipients, names));
    }

    /// <summary>Destinatari e loro nomi dei memo in riga, letti a blocchi di id.</summary>
    private static (IReadOnlyDictionary<long, IReadOnlyList<int>> Recipients,
                    IReadOnlyDictionary<long, IReadOnlyList<MemoRecipientName>> Names)
        RecipientsOf(IDbConnection conn, IEnumerable<int> memoIds)
    {
        var rows = new List<(int Memo, int UserId, string Name)>();
        // Ids are deduplicated before chunking, so no chunk holds the same id twice.
        foreach (var chunk in memoIds.Where(id => id > 0).Distinct().Chunk(Chunk))
            rows.AddRange(conn.Query<(int Memo, int UserId, string Name)>(@"
                SELECT MR.ID_PROMEMORIA, MR.ID_UTENTE, U.DESCR_UTENTE
                FROM MEM_RESOURCES MR
                LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE = MR.ID_UTENTE
                WHERE MR.ID_PROMEMORIA IN @ids
                ORDER BY U.DESCR_UTENTE", new { ids = chunk }));
        // Both maps come from the same rows. ByMemo keeps every recipient, including those with no
        // matching user name from the LEFT JOIN, while NamesByMemo drops blank names, so the two
        // lists for one memo can differ in length. Within a chunk they follow the name ordering.
        return (ByMemo(rows.Select(r => (r.Memo, r.UserId))), NamesByMemo(rows));
    }

    /// <summary>Id utente dei destinatari, raggruppati per memo.</summary>
    internal static IReadOnlyDictionary<long, IReadOnlyList<int>> ByMemo(IEnumerable<(int Memo, int UserId)> pairs)
        => pairs.GroupBy(p => (long)p.Memo).ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.Select(p => p.UserId).ToList());

    /// <summary>Nomi dei destinatari per memo (<c>NGT_UTENTI.DESCR_UTENTE</c> senza spazi ai lati), esclusi quelli vuoti.</summary>
    internal static IReadOnlyDictionary<long, IReadOnlyList<MemoRecipientName>> NamesByMemo(
        IEnumerable<(int Memo, int UserId, string Name)> rows)
        => rows.Where(r => !string.IsNullOrWhiteSpace(r.Name))
               .GroupBy(r => (long)r.Memo)
               .ToDictionary(g => g.Key, g => (IReadOnlyList<MemoRecipientName>)
                   g.Select(r => new MemoRecipientName(r.UserId, r.Name.Trim())).ToList());

    /// <summary>Nomi dei destinatari visibili; tutti se <paramref name="visible"/> è null.</summary>
    internal static IReadOnlyList<string> VisibleNames(IReadOnlyList<MemoRecipientName> named, IReadOnlySet<int>? visible) =>
        [.. named.Where(n => visible == null || visible.Contains(n.UserId)).Select(n => n.Name)];

    /// <inheritdoc cref="IImpegnoSource.QueryScaduti"/> I memo non rientrano tra gli scaduti.
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options) => [];

    private Impegno Map(IDictionary<string, object?> r, IReadOnlyDictionary<long, IReadOnlyList<int>> recipients, IReadOnlyDictionary<long, IReadOnlyList<MemoRecipientName>> names)
    {
        // A missing id becomes 0, which matches no recipient entry, so both recipient lists end up
        // empty.
        long id = r.IntOr("ID_PROMEMORIA", 0);
        // This is 0 for a memo without recipients, because of the ISNULL in the query.
        int? userId = r.Integer("ID_UTENTE_ESECUTORE");
        // A missing end date falls back to the start date.
        DateTime? start = r.Dt("DATA_INIZIO_PROMEMORIA"), end = r.Dt("DATA_FINE_PROMEMORIA") ?? start;
        string? title = r.Str("DESCR_PROMEMORIA");
        // When the stored colour converts to null, the default colour for application 43 is used.
        string color = ColorUtil.PlainRgbToHexOrNull(r.Integer("LABEL_COLOR")) ?? _palette.ColorForKord(43);
        // Line breaks become spaces so the note stays on one line; "a\r\nb" becomes "a  b", with
        // two spaces.
        string? location = r.Str("LOCATION"), note = r.Str("MESSAGE")?.Replace('\r', ' ').Replace('\n', ' ');
        // A missing column or a non-binary value, such as a database null, passes null to the
        // converter.
        string? rule = RecurrenceBlob.ToRRule(r.TryGetValue("RECCURENCE_INFO", out object? v) ? v as byte[] : null);
        bool allDay = Impegno.IsAllDay(r);
        // This needs both allDay and the recurrence rule, so it must run after they are computed.
        end = Impegno.NormalizeRecurringAllDayEnd(start, end, allDay, rule);
        // The key includes the executor id, so the rows of one memo for different recipients get
        // distinct keys. The etag is built from the raw database dates rather than the adjusted
        // end, so the end-date normalization does not change it.
        return new Impegno(Impegno.KeyFor(EventType, id, userId), id, EventType, 43, title,
            start, end, allDay, 3, color, userId, title)
        {
            Location = string.IsNullOrWhiteSpace(location) ? null : location,
            Note = string.IsNullOrWhiteSpace(note) ? null : note,
            RecurrenceRule = rule,
            InsUserId = r.Integer("ID_UTENTE_INS"),
            MemoRecipients = recipients.TryGetValue(id, out var ids) ? ids : Array.Empty<int>(),
            MemoRecipientsNamed = names.TryGetValue(id, out var named) ? named : Array.Empty<MemoRecipientName>(),
            Etag = ImpegnoEtags.Memo(r.Dt("DATA_INIZIO_PROMEMORIA"), r.Dt("DATA_FINE_PROMEMORIA"), r.Integer("OPTIONS_DISP"), rule),
        }.WithScadutiColumns(r);
    }
}
