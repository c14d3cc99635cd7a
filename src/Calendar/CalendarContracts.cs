/*
 * Contracts for calendar items: each IImpegnoSource supplies one kind of Impegno, either over a
 * date range or as overdue items against today, limited to the visible user ids and run on a
 * connection the caller owns.
 */
using System.Data;

namespace Syrilio.Calendar;

public interface IImpegnoSource
{
    int EventType { get; }

    string Kind { get; }

    IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> visibleUsers, CalendarOptions options, bool grid = false);

    IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today,
        IReadOnlyCollection<int> visibleUsers, CalendarOptions options);
}

public static class QappCalendarSql
{
    /// <summary>
    /// SQL text that starts at FROM and ends inside WHERE, so a caller puts its SELECT list in
    /// front and can add more AND conditions after it. It keeps active rows with KORD_ID 43, which
    /// is QappKords.Calendar, whose MAIN_ID user has a privilege row for the application.
    /// </summary>
    public const string RowsFrom =
        "\r\n        FROM NGT_QAPPS_DATA NQD" +
        "\r\n        INNER JOIN NGT_QAPPS_STYLES NQS ON NQS.STYLE_ID = NQD.STYLE_ID AND NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE" +
        "\r\n        INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE" +
        "\r\n        INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = NQD.MAIN_ID" +
        "\r\n        WHERE NQD.KORD_ID = 43 AND NQD.ACTIVE = 'Y'";
}
