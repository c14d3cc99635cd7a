/*
 * Reads the mail side of a dashboard: its send schedule and recipients, the log of past sends with
 * flags for attached xlsx and png files, the stored bytes of one such attachment, and a list of
 * contacts that have an email. Each public method opens and disposes its own connection from the
 * shared factory. Rows come back from Dapper as dynamic objects, are turned into dictionaries by
 * DapperExtensions.AsDict, and are mapped to records through the Cols helpers. Dates and times are
 * formatted with the invariant culture, so the strings stay the same on every server locale.
 */
using System.Globalization;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Cruscotti;

/// <summary>Pianificazione invio mail + destinatari, cronologia invii (CRU_HISTORY LEFT JOIN CRU_RECIPIENTS) con allegati
/// recuperati per estensione via CRU_HISTORY_ATTACHMENTS → DOC_FILES, e lookup contatti per la multiselezione.</summary>
public partial class CruscottiRepository
{
    /// <summary>DATE/TIME NULL → null; date emesse come "yyyy-MM-dd", ore come "HH:mm".</summary>
    private static string? DateOnly(IDictionary<string, object?> r, string col)
    {
        // A null column stays null; otherwise the time of day is dropped.
        var d = Cols.Dt(r, col); return d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    private static string? TimeOnly(IDictionary<string, object?> r, string col)
    {
        // Uses a 24-hour clock with seconds dropped, so 14:30:59 becomes "14:30".
        var d = Cols.Dt(r, col); return d?.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private const string SqlMailsender = @"
        SELECT MAILSENDER_NOTIFICATION, RECURRENCE_TYPE, DAY_OF_WEEK, DAY_OF_MONTH, DAY_OF_YEAR, MONTH_OF_YEAR,
               SENDING_START_DATE, SENDING_END_DATE, SENDING_DATETIME, EMAIL_SUBJECT, EMAIL_BODY, EMAIL_ATTACHMENT_NAME
          FROM CRU_QUERY WHERE ID_QUERY = @id";

    private const string SqlRecipients = @"
        SELECT ID_CRUSCOTTI_RECIPIENT, RECIPIENT_TYPE, RECIPIENT_VALUE, EMAIL, RECIPIENT_DESCRIPTION, ATTIVO, ID_USER_TO_SHOW_DATA
          FROM CRU_RECIPIENTS WHERE ID_QUERY = @id";

    /// <summary>Lettura tab Mail: planning + destinatari. Null = riga inesistente.</summary>
    public virtual CruscottoMailsenderDto? Mailsender(int id)
    {
        // Both queries below run on this one connection.
        using var conn = _db.Create();
        var row = conn.Query(SqlMailsender, new { id }).FirstOrDefault();
        // With no CRU_QUERY row the recipients are never queried and the caller gets null, not an
        // empty schedule.
        if (row == null) return null;
        var m = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        // A null RECIPIENT_TYPE becomes "" because the record field is non-nullable; ATTIVO
        // becomes true only when Cols.IsY accepts it.
        var recips = conn.Query(SqlRecipients, new { id })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(r => new CruscottoRecipientDto(
                Cols.Str(r, "RECIPIENT_TYPE") ?? "", Cols.Integer(r, "RECIPIENT_VALUE"), Cols.Str(r, "EMAIL"),
                Cols.Str(r, "RECIPIENT_DESCRIPTION"), Cols.IsY(r, "ATTIVO"), Cols.Integer(r, "ID_USER_TO_SHOW_DATA"),
                Cols.Integer(r, "ID_CRUSCOTTI_RECIPIENT")))
            .ToList();
        // RECURRENCE_TYPE falls back to 0 when null, while the day and month fields stay nullable.
        return new CruscottoMailsenderDto(
            Cols.IsY(m, "MAILSENDER_NOTIFICATION"), Cols.IntOr(m, "RECURRENCE_TYPE", 0),
            Cols.Integer(m, "DAY_OF_WEEK"), Cols.Integer(m, "DAY_OF_MONTH"), Cols.Integer(m, "DAY_OF_YEAR"), Cols.Integer(m, "MONTH_OF_YEAR"),
            DateOnly(m, "SENDING_START_DATE"), DateOnly(m, "SENDING_END_DATE"), TimeOnly(m, "SENDING_DATETIME"),
            Cols.Str(m, "EMAIL_SUBJECT"), Cols.Str(m, "EMAIL_BODY"), Cols.Str(m, "EMAIL_ATTACHMENT_NAME"), recips);
    }

    /// <summary>
    /// The LEFT JOIN keeps log rows whose recipient row no longer matches, which then have a null
    /// RECIPIENT_TYPE. Each subquery counts that row's attachments with an exact extension, dot
    /// included, so HistoryAttachment finds the same files only when it is passed ".xlsx" or
    /// ".png". Newest entries come first.
    /// </summary>
    private const string SqlHistory = @"
        SELECT h.ID_CRUSCOTTI_HISTORY AS Id, h.SENT_TO, h.EMAIL, h.SENT_ON, h.EMAIL_STATUS, r.RECIPIENT_TYPE,
               (SELECT COUNT(*) FROM CRU_HISTORY_ATTACHMENTS a WHERE a.ID_CRUSCOTTI_HISTORY=h.ID_CRUSCOTTI_HISTORY AND a.ESTENSIONE_FILE='.xlsx') AS HasXlsx,
               (SELECT COUNT(*) FROM CRU_HISTORY_ATTACHMENTS a WHERE a.ID_CRUSCOTTI_HISTORY=h.ID_CRUSCOTTI_HISTORY AND a.ESTENSIONE_FILE='.png')  AS HasPng
          FROM CRU_HISTORY h
          LEFT JOIN CRU_RECIPIENTS r ON r.ID_CRUSCOTTI_RECIPIENT = h.ID_CRUSCOTTI_RECIPIENT
          WHERE h.ID_QUERY = @id
          ORDER BY h.ID_CRUSCOTTI_HISTORY DESC";

    /// <summary>Byte del documento allegato di uno storico per estensione (lookup CRU_HISTORY_ATTACHMENTS →
    /// ID_DOC_FILE → DOC_FILES [con unzip se compressed=Y]). Null = nessun allegato di quel tipo sullo storico.</summary>
    public virtual byte[]? HistoryAttachment(int historyId, string ext)
    {
        using var conn = _db.Create();
        // TOP 1 takes just one file id even when several attachments share the extension.
        var fileId = conn.ExecuteScalar<int?>(
            "SELECT TOP 1 ID_DOC_FILE FROM CRU_HISTORY_ATTACHMENTS WHERE ID_CRUSCOTTI_HISTORY=@h AND ESTENSIONE_FILE=@ext",
            new { h = historyId, ext });
        // No attachment of this extension on this log row.
        if (fileId == null) return null;
        var doc = conn.Query("SELECT DOCUMENT, IS_COMPRESSED FROM DOC_FILES WHERE ID_DOC_FILE=@id", new { id = fileId.Value })
            .FirstOrDefault();
        // The attachment points to a DOC_FILES id that has no row.
        if (doc == null) return null;
        var d = (IDictionary<string, object?>)doc;
        // A null DOCUMENT, or one that is not a byte array, also gives null.
        if (d["DOCUMENT"] is not byte[] raw) return null;
        // Null if the column is absent or null; trimming lets a padded value such as "Y " still
        // count.
        var compressed = d.TryGetValue("IS_COMPRESSED", out var cc) ? cc?.ToString()?.Trim() : null;
        // Only "Y" or "y" triggers decompression; any other value returns the stored bytes
        // unchanged.
        return (compressed == "Y" || compressed == "y") ? DocZip.Unzip(raw) : raw;
    }

    public virtual List<CruscottoHistoryDto> History(int id)
    {
        using var conn = _db.Create();
        // The subquery counts become flags, so a count of 2 gives true and 0 gives false. SENT_ON
        // is formatted with date and minute, and a null Id maps to 0.
        return conn.Query(SqlHistory, new { id })
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(r => new CruscottoHistoryDto(
                Cols.Str(r, "SENT_TO"), Cols.Str(r, "EMAIL"),
                Cols.Dt(r, "SENT_ON") is { } dt ? dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null,
                Cols.Integer(r, "EMAIL_STATUS"), Cols.Str(r, "RECIPIENT_TYPE"),
                Cols.IntOr(r, "Id", 0), Cols.IntOr(r, "HasXlsx", 0) > 0, Cols.IntOr(r, "HasPng", 0) > 0))
            .ToList();
    }

    /// <summary>
    /// Each part is right-trimmed and null parts become empty, and then the whole string is
    /// trimmed. So a missing company gives "A B" rather than " A B", but an empty middle part still
    /// leaves a double space inside, as in "R  N". Contacts with a null or empty E_MAIL are left
    /// out.
    /// </summary>
    private const string SqlContattiLookup = @"
        SELECT c.ID_CONTATTO AS Id,
               LTRIM(RTRIM(ISNULL(RTRIM(a.RAGIONE_SOCIALE), '') + ' ' + ISNULL(RTRIM(c.COGNOME), '') + ' ' + ISNULL(RTRIM(c.NOME), ''))) AS Descr,
               RTRIM(ISNULL(c.E_MAIL, '')) AS Email
        FROM GCF_CONTATTI c
        LEFT JOIN GCF_ANAGRAFICA a ON a.ID_CONTO = c.ID_CONTO
        WHERE ISNULL(c.E_MAIL, '') <> ''
        ORDER BY a.RAGIONE_SOCIALE, c.COGNOME, c.NOME";

    /// <summary>Lookup dei contatti con email per la multiselezione (descrizione con anagrafica + cognome + nome).</summary>
    public virtual List<CruscottoContattoDto> ContattiLookup()
    {
        using var conn = _db.Create();
        // A null Id maps to 0.
        return conn.Query(SqlContattiLookup)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Select(r => new CruscottoContattoDto(Cols.IntOr(r, "Id", 0), Cols.Str(r, "Descr"), Cols.Str(r, "Email")))
            .ToList();
    }
}
