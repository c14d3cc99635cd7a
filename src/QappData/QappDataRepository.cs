using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.QappData;

public class QappDataRepository
{
    private readonly IDbConnectionFactory _db;

    public QappDataRepository(IDbConnectionFactory db) { _db = db; }

    // One row per active QApp-data row linked to a record, for the QApps card that lives inside the
    // record's ZOOM tab. Ordered by NA.SEQ_APPLICAZIONE then the QAPP_DATA id so the chips keep the
    // legacy left-to-right order.
    public virtual IReadOnlyList<QappDataRecordRow> ForRecord(int kord, int recordId)
    {
        // A record id of zero or less never matches, so no connection is opened for it. The same
        // guard appears in RowsForRun and AppIcon.
        if (recordId <= 0) return Array.Empty<QappDataRecordRow>();
        using (var conn = _db.Create())
            return conn.Query(SqlForRecord, new { recordId, kord }).Select(row => (QappDataRecordRow)Map(row)).ToList();
    }

    // Per-run style lookup for the app-tabs GUID-filter collector: which STYLE_ID a given QApp-data row
    // carries right now. Scoped to the record + sheet kind + one application, so rows of any other
    // application simply don't come back.
    public virtual IReadOnlyList<QappDataStyleRow> RowsForRun(int kord, int recordId, int idApplicazione,
        IReadOnlyList<string> guids)
    {
        if (recordId <= 0 || guids.Count == 0) return Array.Empty<QappDataStyleRow>();
        // Dapper expands an IN list parameter from a collection, so an empty one yields invalid
        // SQL; the guard above returns before that can happen.
        const string sql = """
            SELECT NQD.GUID AS Guid, NQD.STYLE_ID AS StyleId
            FROM NGT_QAPPS_DATA NQD
            WHERE NQD.ACTIVE = 'Y' AND NQD.MAIN_ID = @recordId AND NQD.KORD_ID = @kord
              AND NQD.ID_APPLICAZIONE = @idApplicazione AND NQD.GUID IN @guids
            """;
        using var conn = _db.Create();
        // The GUID list is passed as an array, which Dapper turns into one parameter per element.
        // A long list can reach the SQL Server limit on parameter count.
        return conn.Query(
            sql,
            new { recordId, kord, idApplicazione, guids = guids.ToArray() }
        ).Select(row => {
            var dict = ((IDictionary<string, object?>)row).AsDict();
            return new QappDataStyleRow(Cols.Str(dict, "Guid") ?? "", Cols.Str(dict, "StyleId"));
        }).ToList();
    }

    // Date+Style carrier rows behind a refCalendar: every active app-tabs (KORD_ID 43) row whose GUID is among
    // the selected ones, joined to NGT_QAPPS_STYLES for the row's current style (carries the calendar overlay
    // onto the grid widget). Only rows whose main record holds a privilege on the row's application come back;
    // access rights per selected row are enforced by the caller before this fetch.
    public virtual IReadOnlyList<QappCalendarDataRow> CalendarRowsForRun(IReadOnlyList<string> guids)
    {
        if (guids.Count == 0) return Array.Empty<QappCalendarDataRow>();
        // The inner joins drop a row whose style has no NGT_QAPPS_STYLES entry for its own
        // application, or whose MAIN_ID holds no NGT_PRIVILEGI row for that application. A GUID
        // can therefore be missing from the result.
        const string sql = """
            SELECT NQD.GUID AS Guid, NQD.ID_APPLICAZIONE AS IdApplicazione, NQD.STYLE_ID AS StyleId, NQD.MAIN_ID AS MainId
            FROM NGT_QAPPS_DATA NQD
            INNER JOIN NGT_QAPPS_STYLES NQS ON NQS.STYLE_ID = NQD.STYLE_ID AND NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
            INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
            INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = NQD.MAIN_ID
            WHERE NQD.KORD_ID = 43 AND NQD.ACTIVE = 'Y' AND NQD.GUID IN @guids
            """;
        using var conn = _db.Create();
        return conn.Query(sql, new { guids = guids.ToArray() })
            .Select(row =>
            {
                var dict = ((IDictionary<string, object?>)row).AsDict();
                // A missing Guid maps to "" and a missing id maps to 0, so callers never see null
                // for these.
                return new QappCalendarDataRow(Cols.Str(dict, "Guid") ?? "", Cols.IntOr(dict, "IdApplicazione", 0), Cols.Str(dict, "StyleId"), Cols.IntOr(dict, "MainId", 0));
            })
            .ToList();
    }
    // Raw icon bytes for a QApp that has no style-level icon, fetched by id only when its glyph is actually rendered.
    public virtual byte[]? AppIcon(int idApplicazione)
    {
        if (idApplicazione <= 0) return null;
        using var conn = _db.Create();
        // ExecuteScalar returns null when no row matches or when the column is NULL, so both an
        // unknown id and an app without an icon give null.
        return conn.ExecuteScalar<byte[]?>("SELECT QAPP_MAIN_ICON FROM NGT_APPLICAZIONI WHERE ID_APPLICAZIONE = @idApplicazione", new { idApplicazione });
    }

    // Maps one dynamic Dapper row of SqlForRecord to a record-card chip.
    internal static QappDataRecordRow Map(dynamic row)
    {
        // Each dynamic row is read as a dictionary keyed by the SQL aliases, so renaming an alias
        // in SqlForRecord breaks the mapping silently. The default values then take over.
        var dict = ((IDictionary<string, object?>)row).AsDict();
        return new QappDataRecordRow(
            Cols.IntOr(dict, "IdApplicazione", 0),
            Cols.Str(dict, "QappName") ?? "QApp",
            Cols.IsY(dict, "HasAppIcon"),
            Cols.Str(dict, "Guid") ?? "",
            Cols.Dt(dict, "Date"),
            Cols.Str(dict, "Description"),
            Cols.Str(dict, "Detail"),
            Cols.Str(dict, "StyleId"),
            Cols.Integer(dict, "Color"),
            Cols.IsY(dict, "HasStyleIcon"));
    }

    // Icon bytes come with a presence flag only (HasAppIcon/HasStyleIcon); the PNG/JPEG body is fetched by a dedicated
    // endpoint so the record card can render these chips in one trip instead of paying one per registered QApp.
    private static readonly string SqlForRecord = """
        SELECT NQD.ID_APPLICAZIONE                                                          AS IdApplicazione,
               COALESCE(NULLIF(LTRIM(RTRIM(NA.QAPP_NAME)), ''), NA.DESCR_APPLICAZIONE)                                                        AS QappName,
               CASE WHEN DATALENGTH(NA.QAPP_MAIN_ICON) > 0 THEN 'Y' ELSE 'N' END            AS HasAppIcon,
               NQD.GUID                                                                     AS Guid,
               NQD.[DATE]                                                                   AS [Date],
               NQD.DESCRIPTION                                                              AS Description,
               NQD.DETAIL                                                                   AS Detail,
               NQD.STYLE_ID                                                                 AS StyleId,
               NQS.COLOR                                                                    AS Color,
               CASE WHEN DATALENGTH(NQS.ICON_SYRILIO) > 0 THEN 'Y' ELSE 'N' END            AS HasStyleIcon
        FROM NGT_QAPPS_DATA NQD
          INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
          LEFT OUTER JOIN NGT_QAPPS_STYLES NQS ON NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE AND NQS.STYLE_ID = NQD.STYLE_ID
        WHERE NQD.ACTIVE = 'Y' AND NQD.MAIN_ID = @recordId AND NQD.KORD_ID = @kord
        ORDER BY NA.SEQ_APPLICAZIONE, NQD.ID_APPLICAZIONE, NQD.ID_QAPP_DATA
        """;
}
