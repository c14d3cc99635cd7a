/*
 * Stores memos of application 43 in DIS_PROMEMORIA, with one MEM_RESOURCES row per recipient, and
 * reads them back for the detail view. Get and Update compute the same ETag from start, end,
 * OPTIONS_DISP and the recurrence rule, so Update can refuse to write over a memo whose schedule
 * changed after the client read it. Create, Update, Paste and Duplicate each do their work in one
 * transaction on their own connection. Create, Paste and Duplicate take a new id from the
 * sequence. Create, Update and Paste then rewrite the recipients through SaveRecipients, while
 * Duplicate copies the source's recipients in SQL. The recipient list comes from RecipientsSql,
 * which is shared with RecipientsOn for callers that hold their own connection.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using System.Data;

namespace Syrilio.Calendar;

/// <summary>Scrittura dei memo (DIS_PROMEMORIA + destinatari).
/// Caso particolare: i memo NON ricorrenti possono avere RECCURENCE_INFO
/// modello ma EVENTTYPE_DISP = 0 — nel paste il modello viene ignorato e la copia è ancorata
/// al giorno cliccato.</summary>
public class MemoWriteRepository
{
    /// <summary>
    /// Each public method opens its own connection from this factory and disposes it when the
    /// method ends.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public MemoWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Lettura del memo per la vista di dettaglio: i campi che il rendering del calendario
    /// non carica (note, colore, opzioni) e l'ETag calcolato su date, opzioni e ricorrenza.</summary>
    public virtual MemoDetail? Get(long id)
    {
        using var conn = _db.Create();
        // The KORD_APP = 43 filter makes a memo of another application look missing. The left
        // joins keep the memo when the inserting or modifying user has no NGT_UTENTI row, and Map
        // then turns the null names into "".
        var r = conn.Query("""
            SELECT DP.ID_PROMEMORIA, DP.DESCR_PROMEMORIA, DP.LOCATION, CAST(DP.MESSAGE AS NVARCHAR(MAX)) AS MESSAGE,
                   DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA, DP.OPTIONS_DISP, DP.LABEL_COLOR,
                   DP.RECCURENCE_INFO, DP.ID_UTENTE_INS,
                   DP.DATA_INS, NU1.DESCR_UTENTE AS DESCR_UTENTE_INS,
                   DP.DATA_ULTIMA_MOD, NU2.DESCR_UTENTE AS DESCR_UTENTE_ULT_MOD
            FROM DIS_PROMEMORIA DP
            LEFT OUTER JOIN NGT_UTENTI NU1 ON DP.ID_UTENTE_INS = NU1.ID_UTENTE
            LEFT OUTER JOIN NGT_UTENTI NU2 ON DP.ID_UTENTE_ULT_MOD = NU2.ID_UTENTE
            WHERE DP.ID_PROMEMORIA = @id AND DP.KORD_APP = 43
            """, new { id }).FirstOrDefault();
        if (r == null) return null;
        // Recipients are read on the same connection after the memo row is found, without a
        // transaction.
        var users = conn.Query<int>("SELECT ID_UTENTE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id })
            .ToList();
        return Map(((IDictionary<string, object?>)r).AsDict(), users);
    }

    /// <summary>
    /// The ETag is built from the same four values that Update reads back, through the same
    /// ImpegnoEtags.Memo call. Edits to title, notes, colour or recipients therefore leave it
    /// unchanged. The all-day flag is bit 1 of OPTIONS_DISP: 3 gives true, 2 gives false, and null
    /// is read as 0, so it gives false.
    /// </summary>
    internal static MemoDetail Map(IDictionary<string, object?> r, IReadOnlyList<int> users)
    {
        // A missing RECCURENCE_INFO column, or a value that is not a byte array, reaches ToRRule
        // as null.
        var rrule = RecurrenceBlob.ToRRule(r.TryGetValue("RECCURENCE_INFO", out var blob) ? blob as byte[] : null);
        return new MemoDetail(
            Cols.IntOr(r, "ID_PROMEMORIA", 0),
            Cols.Str(r, "DESCR_PROMEMORIA"),
            Cols.Str(r, "LOCATION"),
            Cols.Str(r, "MESSAGE"),
            Cols.Dt(r, "DATA_INIZIO_PROMEMORIA"),
            Cols.Dt(r, "DATA_FINE_PROMEMORIA"),
            (Cols.IntOr(r, "OPTIONS_DISP", 0) & OptionAllDay) == OptionAllDay,
            Cols.Integer(r, "LABEL_COLOR"),
            rrule,
            users,
            Cols.Integer(r, "ID_UTENTE_INS"),
            ImpegnoEtags.Memo(Cols.Dt(r, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(r, "DATA_FINE_PROMEMORIA"),
                Cols.Integer(r, "OPTIONS_DISP"), rrule),
            Cols.Dt(r, "DATA_INS"),
            Cols.Str(r, "DESCR_UTENTE_INS")?.Trim() ?? "",
            Cols.Dt(r, "DATA_ULTIMA_MOD"),
            Cols.Str(r, "DESCR_UTENTE_ULT_MOD")?.Trim() ?? "");
    }

    /// <summary>I destinatari possibili dei memo (KORD_APP 43): utenti attivi con privilegio di
    /// esecuzione sull'applicazione, visibili all'utente corrente, filtrati per ambito se la
    /// visibilità per ambito è attiva.</summary>
    public virtual IReadOnlyList<MemoRecipient> Recipients(int userId, bool viewAll)
    {
        using var conn = _db.Create();
        // Passing null for the scope makes the SQL read the ENABLE_SCOPE_BASED_USER_VISIBILITY
        // parameter itself.
        return RecipientsOn(conn, userId, viewAll, null);
    }

    /// <summary>Variante sulla connessione del chiamante. Con scopeBased nullo vale il parametro
    /// ENABLE_SCOPE_BASED_USER_VISIBILITY di TAB_PARAMETRI_1.</summary>
    internal static IReadOnlyList<MemoRecipient> RecipientsOn(IDbConnection conn, int userId, bool viewAll,
        bool? scopeBased = null)
        => conn.Query<MemoRecipient>(RecipientsSql, new { userId, viewAll = viewAll ? 1 : 0, scope = scopeBased.HasValue ? (scopeBased.Value ? 1 : 0) : (int?)null }).AsList();

    internal static readonly string RecipientsSql = $"""

        SELECT NU.ID_UTENTE AS Id, NU.DESCR_UTENTE AS Descrizione
        FROM NGT_UTENTI NU
        WHERE NU.DESCR_UTENTE IS NOT NULL AND NU.ATTIVO = 'Y'
          AND EXISTS (SELECT 1 FROM NGT_PRIVILEGI NP
                      INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NP.ID_APPLICAZIONE
                      WHERE NP.ID_UTENTE = NU.ID_UTENTE AND NA.KORD_APP = 43 AND NP.PRIV_EXECUTE = 'Y')
          AND ( @viewAll = 1
                 OR NU.ID_UTENTE = @userId
                 OR NU.ID_UTENTE IN (SELECT ID_UTENTE_BACHECA FROM TAB_PARAMETRI_1)
                 OR NU.ID_UTENTE IN (SELECT NDP.ID_ALTRO_UTENTE FROM NGT_DISPOSIZIONI_PRIVILEGI NDP
                                      WHERE NDP.ID_UTENTE = @userId AND NDP.VISUALIZZA = 'Y') )
          AND ( ISNULL(@scope, (CASE WHEN (SELECT TOP 1 RTRIM(ENABLE_SCOPE_BASED_USER_VISIBILITY) FROM TAB_PARAMETRI_1) = 'Y' THEN 1 ELSE 0 END)) = 0
             OR {ScopeVisibilityFlag.UserInVisibleAmbito("NU.ID_UTENTE")} )
        ORDER BY NU.DESCR_UTENTE
        """;

    private const string Sequence = "DIS_ID_PROMEMORIA";
    /// <summary>
    /// Options always sets OptionEnabled, so a saved memo has OPTIONS_DISP 2, or 3 when it is
    /// all-day.
    /// </summary>
    private const int OptionAllDay = 1, OptionEnabled = 2;
    /// <summary>
    /// Create, Paste and Duplicate share this column order, so their VALUES and SELECT lists must
    /// follow it position by position.
    /// </summary>
    private const string MemoInsertColumns = """
        (ID_PROMEMORIA, KORD_APP, ID_ITEM, DESCR_PROMEMORIA, LOCATION, MESSAGE,
           DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA, OPTIONS_DISP, LABEL_COLOR, EVENTTYPE_DISP,
           STATE, RECCURENCE_INFO, RISERVATO, PROF_ID, DATA_INS, ID_UTENTE_INS,
           DATA_ULTIMA_MOD, ID_UTENTE_ULT_MOD)
        """;

    /// <summary>
    /// Validate throws before any connection opens. The fixed values written are KORD_APP 43,
    /// ID_ITEM 0, STATE 2, RISERVATO 'Y' and PROF_ID 0.
    /// </summary>
    public virtual long Create(MemoForm f, int userId)
    {
        Validate(f);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The id is drawn inside the transaction, so the insert and the recipients share it.
        var id = Sequences.NextId(conn, tx, Sequence);
        conn.Execute($"""
            INSERT INTO DIS_PROMEMORIA {MemoInsertColumns}
            VALUES (@id, 43, 0, @titolo, @luogo, @note, @inizio, @fine, @options, @colore, @eventType,
                    2, @blob, 'Y', 0, GETDATE(), @userId, GETDATE(), @userId)
            """,
            new { id, titolo = f.Titolo, luogo = f.Luogo, note = f.Note, inizio = f.Inizio, fine = f.Fine, options = Options(f),
                colore = f.Colore, eventType = !string.IsNullOrWhiteSpace(f.RecurrenceRule) ? 1 : 0,
                blob = Blob(f.RecurrenceRule, null), userId }, tx);
        // If anything throws before Commit, disposing the uncommitted transaction rolls back both
        // the memo row and its recipients.
        SaveRecipients(conn, tx, id, f.Destinatari);
        tx.Commit();
        return id;
    }

    public virtual void Update(long id, MemoForm f, int userId)
    {
        Validate(f);
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The columns the ETag covers are re-read inside the write transaction, just before the
        // comparison.
        var existing = conn.Query("""
            SELECT DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA, OPTIONS_DISP, RECCURENCE_INFO
            FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id AND KORD_APP = 43
            """, new { id }, tx).FirstOrDefault();
        if (existing is null) throw ApiException.NotFound("Memo inesistente.");
        var cur = ((IDictionary<string, object?>)existing).AsDict();
        var originalBlob = cur.TryGetValue("RECCURENCE_INFO", out var b) ? b as byte[] : null;
        // The ETag is recomputed exactly as Map does it. A client sending back the ETag it got
        // from Get therefore passes, unless dates, options or recurrence changed in between.
        var currentEtag = ImpegnoEtags.Memo(Cols.Dt(cur, "DATA_INIZIO_PROMEMORIA"), Cols.Dt(cur, "DATA_FINE_PROMEMORIA"),
            Cols.Integer(cur, "OPTIONS_DISP"), RecurrenceBlob.ToRRule(originalBlob));
        if (!string.Equals(f.Etag, currentEtag, StringComparison.Ordinal))
            throw new ApiException(System.Net.HttpStatusCode.Conflict, "CONFLICT",
                "Il memo è stato modificato da un altro utente: ricarica il calendario.");

        // The WHERE clause omits KORD_APP because the read above has already confirmed a memo of
        // application 43 with this id. The stored blob is passed to Blob as the base that the
        // encoder works from.
        conn.Execute("""
            UPDATE DIS_PROMEMORIA
               SET DESCR_PROMEMORIA = @titolo, LOCATION = @luogo, MESSAGE = @note,
                   DATA_INIZIO_PROMEMORIA = @inizio, DATA_FINE_PROMEMORIA = @fine,
                   OPTIONS_DISP = @options, LABEL_COLOR = @colore, EVENTTYPE_DISP = @eventType,
                   RECCURENCE_INFO = @blob, DATA_ULTIMA_MOD = GETDATE(), ID_UTENTE_ULT_MOD = @userId
             WHERE ID_PROMEMORIA = @id
            """,
            new { id, titolo = f.Titolo, luogo = f.Luogo, note = f.Note, inizio = f.Inizio, fine = f.Fine, options = Options(f),
                colore = f.Colore, eventType = !string.IsNullOrWhiteSpace(f.RecurrenceRule) ? 1 : 0,
                blob = Blob(f.RecurrenceRule, originalBlob), userId }, tx);
        // Recipients are replaced as a whole, not merged, so users left out of the form lose the
        // memo.
        SaveRecipients(conn, tx, id, f.Destinatari);
        tx.Commit();
    }

    public virtual void Delete(long id)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id }, tx);
        // The recipient rows are deleted first, and the count of memo rows decides the result.
        // NotFound is thrown before Commit, so the recipient delete is rolled back.
        var rows = conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @id AND KORD_APP = 43", new { id }, tx);
        if (rows == 0) throw ApiException.NotFound("Memo inesistente.");
        tx.Commit();
    }

    /// <summary>
    /// Copies a memo onto a clicked day with resourceId as its only recipient. The source's
    /// recipients are not copied.
    /// </summary>
    public virtual long Paste(long sourceId, int resourceId, DateTime clicked, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var source = conn.Query("""
            SELECT DESCR_PROMEMORIA, LOCATION, CAST(MESSAGE AS NVARCHAR(MAX)) AS MESSAGE,
                   OPTIONS_DISP, LABEL_COLOR, STATE, EVENTTYPE_DISP, RECCURENCE_INFO,
                   DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA
            FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @sourceId AND KORD_APP = 43
            """, new { sourceId }, tx).FirstOrDefault();
        if (source is null) throw ApiException.NotFound("Memo da copiare inesistente.");
        var s = ((IDictionary<string, object?>)source).AsDict();
        // A null start falls back to the clicked day, and a null end falls back to the start.
        var sourceStart = Cols.Dt(s, "DATA_INIZIO_PROMEMORIA") ?? clicked;
        var sourceEnd = Cols.Dt(s, "DATA_FINE_PROMEMORIA") ?? sourceStart;
        var rule = s.TryGetValue("RECCURENCE_INFO", out var b) ? b as byte[] : null;
        // Un memo con blob modello ma EVENTTYPE_DISP = 0 non è ricorrente: il paste lo tratta
        // come se il modello mancasse e lo ancora al giorno cliccato.
        var sourceRecurrent = Cols.IntOr(s, "EVENTTYPE_DISP", 0) != 0 && rule is { Length: > 0 };
        DateTime paste1, paste2;
        // Only a non-recurrent copy is moved by MemoPasteDates.At. A recurrent copy keeps the
        // source's dates and blob, so the clicked day does not affect it.
        if (!sourceRecurrent) (paste1, paste2) = MemoPasteDates.At(sourceStart, sourceEnd, clicked);
        else (paste1, paste2) = (sourceStart, sourceEnd);
        var newId = Sequences.NextId(conn, tx, Sequence);
        // When source columns are null, the copy gets OPTIONS_DISP 2 (enabled) and STATE 2. A
        // non-recurrent copy is written with EVENTTYPE_DISP 0 and a null blob, so a template blob
        // on the source is dropped.
        conn.Execute($"""
            INSERT INTO DIS_PROMEMORIA {MemoInsertColumns}
            VALUES (@id, 43, 0, @titolo, @luogo, @note, @inizio, @fine, @options, @colore, @eventType,
                    @state, @blob, 'Y', 0, GETDATE(), @userId, GETDATE(), @userId)
            """,
            new {
                id = newId,
                titolo = Cols.Str(s, "DESCR_PROMEMORIA"),
                luogo = Cols.Str(s, "LOCATION"),
                note = Cols.Str(s, "MESSAGE"),
                inizio = paste1,
                fine = paste2,
                options = Cols.IntOr(s, "OPTIONS_DISP", OptionEnabled),
                colore = Cols.Integer(s, "LABEL_COLOR"),
                eventType = sourceRecurrent ? Cols.IntOr(s, "EVENTTYPE_DISP", 1) : 0,
                blob = sourceRecurrent ? rule : null,
                state = Cols.IntOr(s, "STATE", 2),
                userId
            }, tx);
        SaveRecipients(conn, tx, newId, new[] { resourceId });
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Clones the memo server-side with INSERT…SELECT, keeping dates, options, state and recurrence
    /// blob as stored. Only PROF_ID is reset to 0, and the insert and modification stamps are set
    /// to now and to the caller.
    /// </summary>
    public virtual long Duplicate(long sourceId, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var newId = Sequences.NextId(conn, tx, Sequence);
        // Clona solo se l'origine esiste (SELECT che ritorna 0 righe => NotFound, niente INSERT fantasma).
        var rows = conn.Execute($"""
            INSERT INTO DIS_PROMEMORIA {MemoInsertColumns}
            SELECT @id, KORD_APP, ID_ITEM, DESCR_PROMEMORIA, LOCATION, MESSAGE,
                   DATA_INIZIO_PROMEMORIA, DATA_FINE_PROMEMORIA, OPTIONS_DISP, LABEL_COLOR, EVENTTYPE_DISP,
                   STATE, RECCURENCE_INFO, RISERVATO, 0, GETDATE(), @userId, GETDATE(), @userId
            FROM DIS_PROMEMORIA WHERE ID_PROMEMORIA = @sourceId AND KORD_APP = 43
            """, new { id = newId, sourceId, userId }, tx);
        // The rollback is explicit, so nothing from this transaction survives the NotFound.
        if (rows == 0) { tx.Rollback(); throw ApiException.NotFound("Memo da duplicare inesistente."); }
        // Il duplicato riceve gli stessi destinatari dell'originale.
        conn.Execute("""
            INSERT INTO MEM_RESOURCES (ID_PROMEMORIA, ID_UTENTE)
            SELECT @id, ID_UTENTE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @sourceId
            """, new { id = newId, sourceId }, tx);
        tx.Commit();
        return newId;
    }

    /// <summary>
    /// Deletes every recipient row of the memo, then inserts each distinct user once. For example,
    /// [5, 5, 7] becomes two rows. An empty list leaves the memo with no recipients, although
    /// Validate rejects that for Create and Update.
    /// </summary>
    private static void SaveRecipients(IDbConnection conn, IDbTransaction tx, long id, IReadOnlyList<int> users)
    {
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA = @id", new { id }, tx);
        foreach (var userId in users.Distinct())
            conn.Execute("INSERT INTO MEM_RESOURCES (ID_PROMEMORIA, ID_UTENTE) VALUES (@id, @user)",
                new { id, user = userId }, tx);
    }

    /// <summary>
    /// The checks run in order and the first failure is the one reported. Equal start and end pass
    /// the date check.
    /// </summary>
    private static void Validate(MemoForm f)
    {
        if (string.IsNullOrWhiteSpace(f.Titolo)) throw ApiException.Validation("titolo", "Il titolo è obbligatorio.");
        if (f.Fine < f.Inizio) throw ApiException.Validation("fine", "La data di fine deve seguire quella di inizio.");
        var ruleError = MemoRecurrenceRule.Check(f.Inizio, f.Fine, f.RecurrenceRule);
        if (ruleError != null) throw ApiException.Validation("fine", ruleError);
        if (f.Destinatari.Count == 0) throw ApiException.Validation("destinatari", "Scegli almeno un destinatario.");
    }

    /// <summary>
    /// An all-day form gives 2 | 1 = 3, and any other form gives 2.
    /// </summary>
    private static int Options(MemoForm f) => OptionEnabled | (f.TuttoIlGiorno ? OptionAllDay : 0);

    /// <summary>Blob modello per il memo che si salva: nessuna regola = nessun blob; altrimenti la
    /// regola è codificata a partire dal blob originale. Un modello che il codificatore non sa
    /// rappresentare diventa un errore di validazione su recurrenceRule.</summary>
    private static byte[]? Blob(string? rule, byte[]? original)
    {
        // A null, empty or whitespace-only rule stores no blob.
        if (string.IsNullOrWhiteSpace(rule)) return null;
        try
        {
            // Create passes null as the original, while Update passes the stored blob so the
            // encoder starts from it.
            return RecurrenceBlobEncoder.Encode(rule, original);
        }
        catch (ApiRecurrenceNotSupported e)
        {
            throw ApiException.Validation("recurrenceRule", e.Message);
        }
    }
}
