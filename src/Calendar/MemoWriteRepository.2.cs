/*
 * Reads, creates, updates and deletes reminders. Each reminder is one DIS_PROMEMORIA row with
 * KORD_APP 43 plus one MEM_RESOURCES row per recipient. Writes validate the form first, then
 * change the main row and the recipient rows in one transaction, so anything thrown before Commit
 * rolls both back. Update rebuilds an etag from the stored row with the same ImpegnoEtags.Memo
 * inputs Get uses, so the form must carry the etag from an earlier Get. The recurrence rule
 * travels as text in the form and as an encoded blob in RECCURENCE_INFO.
 */
using System.Data;
using System.Net;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Promemoria: il titolo è DIS_PROMEMORIA.DESCR_PROMEMORIA; una riga per destinatario in MEM_RESOURCES.</summary>
public sealed class MemoWriteRepository
{
    /// <summary>
    /// Sequence name passed to Sequences.NextId inside the Create transaction to get the new
    /// ID_PROMEMORIA.
    /// </summary>
    private const string Sequence = "DIS_ID_PROMEMORIA";
    /// <summary>
    /// These are bit flags in OPTIONS_DISP. Options always sets OptionEnabled and adds
    /// OptionAllDay, while Get tests only OptionAllDay.
    /// </summary>
    private const int OptionAllDay = 1;
    private const int OptionEnabled = 2;
    private readonly IDbConnectionFactory _db;
    public MemoWriteRepository(IDbConnectionFactory db) => _db = db;

    public MemoDetail? Get(long id)
    {
        using var conn = _db.Create();
        // Only rows with KORD_APP 43 are read, so an id outside that set gives null rather than an
        // exception.
        var row = ((IDictionary<string, object>?)conn.Query("""
            SELECT DP.ID_PROMEMORIA, DP.DESCR_PROMEMORIA, DP.LOCATION, CAST(DP.MESSAGE AS NVARCHAR(MAX)) AS MESSAGE,
                   DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA, DP.OPTIONS_DISP, DP.LABEL_COLOR,
                   DP.RECCURENCE_INFO, DP.ID_UTENTE_INS
            FROM DIS_PROMEMORIA DP WHERE DP.ID_PROMEMORIA = @id AND DP.KORD_APP = 43
            """, new { id = (long)id }).FirstOrDefault())?.AsDict();
        if (row == null) return null;
        var rule = RecurrenceBlob.ToRRule(row.TryGetValue("RECCURENCE_INFO", out var blob) ? blob as byte[] : null);
        var users = conn.Query<int>("SELECT ID_UTENTE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id = (long)id }).ToList();
        // All-day is read from bit 1 alone: OPTIONS_DISP 3 gives 3 & 1 = 1, so true, and 2 gives
        // false. The etag uses only start, end, raw options and rule, so edits to title, location,
        // note, color or recipients leave it unchanged.
        return new MemoDetail(Cols.IntOr(row, "ID_PROMEMORIA", 0), Cols.Str(row, "DESCR_PROMEMORIA"), Cols.Str(row, "LOCATION"),
            Cols.Str(row, "MESSAGE"), Cols.Dt(row, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(row, "DATA_FINE_PROMEMORIA"),
            (Cols.IntOr(row, "OPTIONS_DISP", 0) & OptionAllDay) == OptionAllDay, Cols.Integer(row, "LABEL_COLOR"), rule, users,
            Cols.Integer(row, "ID_UTENTE_INS"),
            ImpegnoEtags.Memo(Cols.Dt(row, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(row, "DATA_FINE_PROMEMORIA"), Cols.Integer(row, "OPTIONS_DISP"), rule));
    }

    public long Create(MemoForm f, int userId)
    {
        Validate(f);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The id is drawn inside the transaction, so a failure in the insert, in blob encoding or
        // in saving recipients disposes the transaction uncommitted and rolls it back.
        var id = Sequences.NextId(conn, tx, Sequence);
        // EVENTTYPE_DISP is 1 when a non-blank rule is present and 0 otherwise, and a blank rule
        // stores a null blob.
        conn.Execute("""
            INSERT INTO DIS_PROMEMORIA
                (ID_PROMEMORIA, KORD_APP, ID_ITEM, DESCR_PROMEMORIA, LOCATION, MESSAGE,
                 DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA, OPTIONS_DISP, LABEL_COLOR, EVENTTYPE_DISP,
                 STATE, RECCURENCE_INFO, RISERVATO, PROF_ID, DATA_INS, ID_UTENTE_INS,
                 DATA_ULTIMA_MOD, ID_UTENTE_ULT_MOD)
            VALUES (@id, 43, 0, @titolo, @luogo, @note, @inizio, @fine, @options, @colore, @eventType,
                    2, @blob, 'Y', 0, GETDATE(), @userId, GETDATE(), @userId)
            """, new
        {
            id, titolo = f.Titolo, luogo = f.Luogo, note = f.Note, inizio = f.Inizio, fine = f.Fine,
            options = Options(f), colore = f.Colore, eventType = !string.IsNullOrWhiteSpace(f.RecurrenceRule) ? 1 : 0, blob = Blob(f.RecurrenceRule, null), userId
        }, tx);
        SaveRecipients(conn, tx, id, f.Destinatari);
        tx.Commit();
        return id;
    }

    public void Update(long id, MemoForm f, int userId)
    {
        Validate(f);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The current row is read inside the same transaction. A missing memo, or one under
        // another KORD_APP, becomes a not-found error.
        var cur = ((IDictionary<string, object>?)conn.Query("SELECT DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA, OPTIONS_DISP, RECCURENCE_INFO FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id AND KORD_APP = 43",
            new { id = (long)id }, tx).FirstOrDefault())?.AsDict()
            ?? throw ApiException.NotFound("Memo inesistente.");
        var blobOld = cur.TryGetValue("RECCURENCE_INFO", out var b) ? b as byte[] : null;
        // Optimistic check: the etag rebuilt from the stored dates, options and decoded rule must
        // match the form's etag ordinally, or the update stops with 409 before any write.
        var currentTag = ImpegnoEtags.Memo(Cols.Dt(cur, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(cur, "DATA_FINE_PROMEMORIA"), Cols.Integer(cur, "OPTIONS_DISP"), RecurrenceBlob.ToRRule(blobOld));
        if (!string.Equals(f.Etag, currentTag, StringComparison.Ordinal))
            throw new ApiException(HttpStatusCode.Conflict, "CONFLICT", "Il memo è stato modificato da un altro utente: ricarica il calendario.");
        // The stored blob is passed to Blob as the original for the encoder, and the recipients
        // are then replaced wholesale.
        conn.Execute("""
            UPDATE DIS_PROMEMORIA
               SET DESCR_PROMEMORIA = @titolo, LOCATION = @luogo, MESSAGE = @note,
                   DATA_INIZIO_PROMEMORIA = @inizio, DATA_FINE_PROMEMORIA = @fine,
                   OPTIONS_DISP = @options, LABEL_COLOR = @colore, EVENTTYPE_DISP = @eventType,
                   RECCURENCE_INFO = @blob, DATA_ULTIMA_MOD = GETDATE(), ID_UTENTE_ULT_MOD = @userId
             WHERE ID_PROMEMORIA = @id
            """, new
        {
            id, titolo = f.Titolo, luogo = f.Luogo, note = f.Note, inizio = f.Inizio, fine = f.Fine,
            options = Options(f), colore = f.Colore, eventType = !string.IsNullOrWhiteSpace(f.RecurrenceRule) ? 1 : 0, blob = Blob(f.RecurrenceRule, blobOld), userId
        }, tx);
        SaveRecipients(conn, tx, id, f.Destinatari);
        tx.Commit();
    }

    public void Delete(long id)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id = (long)id }, tx);
        var n = conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id AND KORD_APP = 43", new { id = (long)id }, tx);
        // Not-found is thrown before the commit, so the transaction rolls back and no MEM_RESOURCES
        // rows for that id are removed.
        if (n == 0) throw ApiException.NotFound("Memo inesistente.");
        tx.Commit();
    }

    /// <summary>
    /// Replaces the recipient set on the caller's transaction. Existing rows are deleted, then one
    /// row is inserted per distinct user, so [5, 5, 7] yields two rows.
    /// </summary>
    private static void SaveRecipients(IDbConnection conn, IDbTransaction tx, long id, IReadOnlyList<int> users)
    {
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id = (long)id }, tx);
        foreach (var user in users.Distinct())
            conn.Execute("INSERT INTO MEM_RESOURCES (ID_PROMEMORIA, ID_UTENTE) VALUES (@id, @user)",
                new { id = (long)id, user }, tx);
    }

    /// <summary>
    /// Checks stop at the first failure. Equal start and end pass, and recurrence problems are
    /// reported on the fine field. An empty recipient list is rejected, so Create and Update never
    /// leave a memo without recipients.
    /// </summary>
    private static void Validate(MemoForm f)
    {
        if (string.IsNullOrWhiteSpace(f.Titolo)) throw ApiException.Validation("titolo", "Il titolo è obbligatorio.");
        if (f.Fine < f.Inizio) throw ApiException.Validation("fine", "La data di fine deve seguire quella di inizio.");
        var invalid = MemoRecurrenceRule.Check(f.Inizio, f.Fine, f.RecurrenceRule);
        if (invalid != null) throw ApiException.Validation("fine", invalid);
        if (f.Destinatari.Count == 0) throw ApiException.Validation("destinatari", "Scegli almeno un destinatario.");
    }

    /// <summary>
    /// A null TuttoIlGiorno counts as all-day: null or true gives 2 | 1 = 3, and false gives 2.
    /// </summary>
    private static int Options(MemoForm f) => OptionEnabled | (f.TuttoIlGiorno != false ? OptionAllDay : 0);

    /// <summary>
    /// Encoder rejections become a validation error on recurrenceRule. Blob runs while the insert
    /// or update parameters are built, so that error also rolls back the open transaction.
    /// </summary>
    private static byte[]? Blob(string? rule, byte[]? original)
    {
        if (string.IsNullOrWhiteSpace(rule)) return null;
        try { return RecurrenceBlobEncoder.Encode(rule, original); }
        catch (ApiRecurrenceNotSupported e) { throw ApiException.Validation("recurrenceRule", e.Message); }
    }
}
