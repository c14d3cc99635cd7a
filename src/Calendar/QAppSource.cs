/*
 * Reads active QApp entries with KORD_ID 43 from NGT_QAPPS_DATA, for the calendar and for the
 * overdue grid, and turns each row into an Impegno. Query and QueryScaduti each append their own
 * date condition, the user filter and the application filter to one of two statements that end in
 * a WHERE clause. Every row then goes to Map, which builds the title, colour, icon link and QApp
 * target. The grid statement renames its extra fields to the column names the reminder grid uses.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Impegni QApp (NGT_QAPPS_DATA, KORD_ID=43).</summary>
public sealed class QAppSource(CalendarPalette palette) : IImpegnoSource
{
    public int EventType => 10;
    public string Kind => "qapp";

    /// <summary>
    /// Same select list that opens both Base and Scaduti.
    /// </summary>
    const string Columns = @"
        SELECT NQD.ID_QAPP_DATA, NQD.GUID, NQD.DESCRIPTION, NQD.DETAIL, NQD.DATE, NQD.START_TIME, NQD.END_TIME,
               NQD.MAIN_ID, NQD.ID_APPLICAZIONE, NQD.STYLE_ID, NQS.COLOR, NQD.IS_SCADUTO,
               NP.ID_UTENTE AS ID_UTENTE_ESECUTORE";

    /// <summary>
    /// The inner joins drop any entry that lacks a style for its (STYLE_ID, application) pair,
    /// lacks its application, or lacks a privilege row for MAIN_ID on that application. Because of
    /// that last join, ID_UTENTE_ESECUTORE always equals MAIN_ID.
    /// </summary>
    internal const string Base = @"
        SELECT NQD.ID_QAPP_DATA, NQD.GUID, NQD.DESCRIPTION, NQD.DETAIL, NQD.DATE, NQD.START_TIME, NQD.END_TIME,
               NQD.MAIN_ID, NQD.ID_APPLICAZIONE, NQD.STYLE_ID, NQS.COLOR, NQD.IS_SCADUTO,
               NP.ID_UTENTE AS ID_UTENTE_ESECUTORE
        FROM NGT_QAPPS_DATA NQD
        INNER JOIN NGT_QAPPS_STYLES NQS ON NQS.STYLE_ID = NQD.STYLE_ID AND NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = NQD.MAIN_ID
        WHERE NQD.KORD_ID = 43 AND NQD.ACTIVE = 'Y'";

    static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : " AND NP.ID_UTENTE IN @users";

    // Le applicazioni di default (NGT_APPLICAZIONI.DEFAULT_QAPP = 'Y') sono sempre incluse; le altre solo se selezionate.
    private static string QappFilter(IReadOnlyCollection<int> selected) => selected.Count == 0
        ? " AND NA.DEFAULT_QAPP = 'Y'"
        : " AND (NQD.ID_APPLICAZIONE IN @qapps OR NA.DEFAULT_QAPP = 'Y')";

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var baseSql = grid ? Scaduti : Base;
        var lista = options.SelectedQapps;
        // The range is half-open, DATE >= @from and < @to, so an entry dated exactly @to belongs
        // to the next range. Unlike the reminder source, no Show flag is checked. Application
        // filter example: with no selection only default applications appear; with selection {12},
        // application 12 appears along with every default one.
        var sql = baseSql + " AND NQD.DATE < @to AND NQD.DATE >= @from" + UserFilter(users) + QappFilter(lista);
        return conn.Query(sql, new { from, to, users, qapps = lista })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    /// <summary>Impegni QApp scaduti (IS_SCADUTO) con data anteriore a oggi.</summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn,
        DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        var lista = options.SelectedQapps;
        // Here the overdue state comes from the stored IS_SCADUTO flag. today.Date makes @today
        // midnight, so only entries dated before today qualify.
        var sql = Scaduti + " AND NQD.IS_SCADUTO = 'Y' AND NQD.DATE < @today"
            + UserFilter(users) + QappFilter(lista);
        return conn.Query(sql, new { today = today.Date, users, qapps = lista })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    /// <summary>Riga di NGT_QAPPS_DATA → Impegno.</summary>
    internal Impegno Map(IDictionary<string, object?> r)
    {
        var id = Cols.IntOr(r, "ID_QAPP_DATA");
        var (start, end) = EventTime.Combine(r, "DATE", "START_TIME", "END_TIME");
        // CR and LF are replaced one at a time, so a \r\n line break becomes two spaces.
        var description = Cols.Str(r, "DESCRIPTION")?.Replace('\r', ' ').Replace('\n', ' ');
        var extendedProps = Cols.Str(r, "DETAIL")?.Replace('\r', ' ').Replace('\n', ' ');
        // Le assenze appaiono col dettaglio in coda; gli altri tipi restano solo col titolo.
        var title = CalendarText.JoinDash(description,
            string.Equals(description, "Assenze", StringComparison.OrdinalIgnoreCase) ? extendedProps : null);
        // When the style colour yields no hex value, the palette colour for code 43 is used
        // instead.
        var color = ColorUtil.PlainRgbToHexOrNull(Cols.Integer(r, "COLOR")) ?? palette.ColorForKord(43);
        var appId = Cols.Integer(r, "ID_APPLICAZIONE");
        // The icon link needs both an application id and a non-empty style. The style is
        // percent-escaped for the query string, so 'A B' is sent as 'A%20B'.
        var styleId = Cols.Str(r, "STYLE_ID");
        // Icona dello stile della riga.
        var iconUrl = appId.HasValue && !string.IsNullOrEmpty(styleId)
            ? $"/api/calendar/qapp-icon?app={appId}&style={Uri.EscapeDataString(styleId)}" : null;
        // Riferimento QApp dell'impegno (GUID, applicazione, stile).
        var userId = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var guid = Cols.Str(r, "GUID");
        // A target is created only when the GUID, the application and the style are all present;
        // otherwise Qapp stays null.
        var qapp = appId.HasValue && !string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(styleId)
            ? new CalendarQappTarget(guid, appId.Value, styleId) : null;
        // The literal 10 must match EventType, and 43 must match the KORD_ID used in the SQL. The
        // key is derived from the type, the row id and the user id, and the raw row is passed with
        // the new Impegno to WithScadutiColumns.
        return ScadutiColumns.WithScadutiColumns(new Impegno(
            Impegno.KeyFor(10, id, userId), id, 10, 43, title, start, end, false, -1, color, userId, title)
            { IconUrl = iconUrl, Qapp = qapp }, r);
    }

    // Colonne aggiuntive della modalità scaduti, con gli stessi nomi della sorgente promemoria: tipo e stato della riga
    // vanno in DESCR_TIPO_PROMEMORIA/DESCR_STATO_PROMEMORIA.
    private static readonly string Scaduti = @"
        SELECT NQD.ID_QAPP_DATA, NQD.GUID, NQD.DESCRIPTION, NQD.DETAIL, NQD.DATE, NQD.START_TIME, NQD.END_TIME,
               NQD.MAIN_ID, NQD.ID_APPLICAZIONE, NQD.STYLE_ID, NQS.COLOR, NQD.IS_SCADUTO,
               NP.ID_UTENTE AS ID_UTENTE_ESECUTORE, " + ScadutiSql.GridExtras("NQD.DATE", "NQD.DETAIL") + @",
               (SELECT TOP 1 V.DESCR_DIPENDENTE FROM V_UTENTI_DIPENDENTI V
                 WHERE V.ID_UTENTE = NP.ID_UTENTE ORDER BY V.ID_DIPENDENTE) AS DESCR_ESECUTORE,
               " + ScadutiSql.UserName("NQD.ID_RESPONSABILE") + @" AS DESCR_RESPONSABILE,
               (SELECT TOP 1 NU_INS.DESCR_UTENTE FROM V_UTENTI_DIPENDENTI V2 INNER JOIN NGT_UTENTI NU_INS ON NU_INS.ID_UTENTE = V2.ID_UTENTE
                 WHERE V2.ID_DIPENDENTE = NQD.INSERTED_BY_ID) AS PROPOSEDBY,
               NQD.REF AS RIF, NQD.REF_N AS RIF_NRO, NQD.TYPE AS TIPO_ITEM, NQD.STATUS AS STATO_ITEM,
               NQD.OTHER_REF AS DESCR_ITEM, NQD.ROW_TYPE AS DESCR_TIPO_PROMEMORIA,
               NQD.ROW_STATUS AS DESCR_STATO_PROMEMORIA
        FROM NGT_QAPPS_DATA NQD
        INNER JOIN NGT_QAPPS_STYLES NQS ON NQS.STYLE_ID = NQD.STYLE_ID AND NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = NQD.MAIN_ID
        WHERE NQD.KORD_ID = 43 AND NQD.ACTIVE = 'Y'";
}
