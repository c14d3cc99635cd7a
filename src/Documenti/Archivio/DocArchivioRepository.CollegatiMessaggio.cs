/*
 * Keeps the links between documents in DOC_COLLEGATI and builds and sends internal messages that
 * ask users to act on a document revision. The link operations each run in one serializable
 * transaction: lock or check the document, check edit rights, change rows, then commit. Any early
 * return rolls back. For messages, LoadMessageTarget resolves the revision, its workflow state and
 * the caller's read access. SuggestedMessageUsers and ComposeMessageText then derive the proposed
 * recipients and the text from that state, for the seed or for the send. The remaining methods are
 * permission-aware reads built on the class's SQL constants.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Links idDocumento to each requested target and returns how many rows were inserted. The
    /// count can be 0 while the status is still Success.
    /// </summary>
    public DocCollegatoResult AddCollegati(int idDocumento, DocCollegatoAddInput input, int userId, bool isAdmin)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // UPDLOCK with HOLDLOCK inside the serializable transaction keeps the source document's
        // row or key range locked until commit, so concurrent link edits on the same document run
        // one after another.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento }, tx) == 0) { tx.Rollback(); return new(DocCollegatoStatus.NotFound); }
        if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin)) { tx.Rollback(); return new(DocCollegatoStatus.Forbidden); }
        var note = input.Note ?? ""; var inserted = 0;
        // Non-positive ids and self-links are dropped and duplicates removed, and a null list
        // inserts nothing. Example: idDocumento 3 with [5, 5, 0, 7, 3] processes only 5 and 7.
        foreach (var target in (input.IdDocumenti ?? new()).Where(t => t > 0 && t != idDocumento).Distinct())
        {
            // Targets that are missing, unreadable by the caller, or already linked in this
            // direction are skipped without error. A row stored from target to source does not
            // count as already linked.
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @target", new { target }, tx) == 0) continue;
            if (!CanReadDocument(conn, tx, target, userId, isAdmin)) continue;
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_COLLEGATI WHERE ID_DOC = @idDocumento AND ID_DOCUMENTO = @target", new { idDocumento, target }, tx) > 0) continue;
            // The direction is stored as ID_DOC = source and ID_DOCUMENTO = target, and every new
            // link gets the same note.
            conn.Execute("INSERT INTO DOC_COLLEGATI (ID_DOC, ID_DOCUMENTO, NOTE) VALUES (@idDocumento, @target, @note)", new { idDocumento, target, note }, tx);
            inserted++;
        }
        tx.Commit(); return new(DocCollegatoStatus.Success, inserted);
    }

    public DocCollegatoResult DeleteCollegato(int idDocumento, DocCollegatoDeleteInput input, int userId, bool isAdmin)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento }, tx) == 0) { tx.Rollback(); return new(DocCollegatoStatus.NotFound); }
        if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin)) { tx.Rollback(); return new(DocCollegatoStatus.Forbidden); }
        // A Verso of "entrante" in any case means the row was stored with the other document as
        // ID_DOC. Any other value, null included, means outgoing. Example: idDocumento 10, input
        // 4, "entrante" deletes ID_DOC 4 / ID_DOCUMENTO 10. Edit rights are checked only on
        // idDocumento.
        var (sourceId, targetId) = string.Equals(input.Verso, "entrante", StringComparison.OrdinalIgnoreCase) ? (input.IdDocumento, idDocumento) : (idDocumento, input.IdDocumento);
        // The affected row count is not checked, so deleting a link that does not exist still
        // returns Success.
        conn.Execute("DELETE FROM DOC_COLLEGATI WHERE ID_DOC = @idDoc AND ID_DOCUMENTO = @idLinked", new { idDoc = sourceId, idLinked = targetId }, tx);
        tx.Commit(); return new(DocCollegatoStatus.Success);
    }

    public DocCollegatoResult UpdateCollegatoNote(int idDocumento, DocCollegatoNoteInput input, int userId, bool isAdmin)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        // Notes on incoming links cannot be edited from this side, and that case returns Forbidden
        // before any permission query.
        if (string.Equals(input.Verso, "entrante", StringComparison.OrdinalIgnoreCase)) { tx.Rollback(); return new(DocCollegatoStatus.Forbidden); }
        if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin)) { tx.Rollback(); return new(DocCollegatoStatus.Forbidden); }
        var updated = conn.Execute("""
            UPDATE DOC_COLLEGATI WITH (UPDLOCK)
               SET NOTE = @note
             WHERE ID_DOC = @idDocumento AND ID_DOCUMENTO = @idLinked
            """, new { idDocumento, idLinked = input.IdDocumento, note = input.Note ?? "" }, tx);
        // Zero updated rows means no such outgoing link exists, which is also the outcome when the
        // document itself does not exist.
        if (updated == 0) { tx.Rollback(); return new(DocCollegatoStatus.NotFound); }
        tx.Commit(); return new(DocCollegatoStatus.Success);
    }

    /// <summary>
    /// Returns null when the revision is missing or unreadable. Otherwise it returns the composed
    /// subject and body plus every active user ordered by name, with Selezionato set for those
    /// suggested.
    /// </summary>
    public DocMessaggioSeed? MessaggioSeed(
        int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        var target = LoadMessageTarget(conn, null, idRevisione, userId, isAdmin);
        if (target is null) return null;
        var suggestedIds = SuggestedMessageUsers(conn, null, target, userId).ToHashSet();
        var users = conn.Query<DocMessaggioDestinatario>("""
            SELECT U.ID_UTENTE AS IdUtente, U.DESCR_UTENTE AS DescrUtente,
                   CAST(CASE WHEN U.ID_UTENTE IN @selected THEN 1 ELSE 0 END AS bit) AS Selezionato
              FROM NGT_UTENTI U WHERE U.ATTIVO='Y' ORDER BY U.DESCR_UTENTE
            """, new { selected = suggestedIds.Count > 0 ? suggestedIds : [-1] }).ToList();
        var (important, body) = ComposeMessageText(conn, null, target);
        return new(important, body, users);
    }

    /// <summary>
    /// Creates the message, its recipients, the link to the revision and any attachments in one
    /// serializable transaction, so a failure before commit leaves none of them.
    /// </summary>
    public DocMessaggioStatus SendMessaggio(
        int idRevisione, DocMessaggioSendInput input, int userId, bool isAdmin,
        IReadOnlyCollection<DocMessaggioAttachment>? attachments = null)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        var target = LoadMessageTarget(conn, tx, idRevisione, userId, isAdmin);
        if (target is null) { tx.Rollback(); return DocMessaggioStatus.NotFound; }
        // The sender, non-positive ids and duplicates are removed before validation.
        var recipients = (input.IdUtenti ?? []).Where(x => x > 0 && x != userId)
            .Distinct().ToList();
        var validRecipients = conn.Query<int>("SELECT ID_UTENTE FROM NGT_UTENTI WHERE ATTIVO='Y' AND ID_UTENTE IN @ids", new { ids = recipients }, tx, true).ToList();
        // All-or-nothing check. Example: [7, 7, 9, userId] becomes [7, 9]. If user 9 is inactive
        // only one row comes back, 1 ≠ 2, and the whole send is rejected as InvalidRecipients.
        if (validRecipients.Count == 0 || validRecipients.Count != recipients.Count)
        { tx.Rollback(); return DocMessaggioStatus.InvalidRecipients; }
        // Prefers the alternate file, then the tags file, then the main file. Null or non-positive
        // ids fall through, and GetValueOrDefault stores 0 if IdDocFile is null. Example:
        // IdFileAlt null, IdDocTags 0, IdDocFile 55 gives 55.
        var fileId = target.IdFileAlt > 0 ? target.IdFileAlt : target.IdDocTags > 0 ? target.IdDocTags : target.IdDocFile;
        // Ids come from Sequences.NextId on the same connection and transaction as the inserts
        // that use them.
        int msgId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
        conn.Execute("""
            INSERT INTO MSG_MESSAGGI
            (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
            VALUES(@idMsg,@subject,@body,@userId,GETDATE(),'N','N',@fileId,0)
            """,
            new { idMsg = msgId, subject = (input.Oggetto ?? "").Trim(), body = input.Testo ?? "", userId, fileId = fileId.GetValueOrDefault() }, tx);
        foreach (var uid in validRecipients) conn.Execute(
            "INSERT INTO MSG_DESTINATARI\r\n                (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)\r\n                VALUES(@idMsg,@uid,'N','N','N','N')",
            new { idMsg = msgId, uid }, tx);
        int link = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
        // Ties the message to idRevisione under KORD_APP 12.
        conn.Execute("INSERT INTO MSG_LINK(ID_LINK,ID_MESSAGIO,KORD_APP,ID_ITEM) VALUES(@idLink,@idMsg,12,@idRevisione)",
            new { idLink = link, idMsg = msgId, idRevisione }, tx);
        foreach (var attachment in attachments ?? [])
        {
            // Empty attachments are skipped, so they create neither a file row nor an attachment
            // row.
            if (attachment.Content.Length == 0) continue;
            int fileRecord = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
            // GetFileName strips any directory part of the supplied name. The extension is taken
            // from the result and may be empty.
            var descr = Path.GetFileName(attachment.FileName);
            var ext = Path.GetExtension(descr);
            // Content is stored compressed by DocZip.Zip, and FILE_SIZE records the compressed
            // length, not the original size.
            var zip = DocZip.Zip(attachment.Content, fileRecord, ext);
            conn.Execute(
                "INSERT INTO DOC_FILES (ID_DOC_FILE,DOCUMENT,FILE_SIZE,IS_COMPRESSED)\r\n                           VALUES(@idFile,@zip,@size,'Y')",
                new { idFile = fileRecord, zip, size = zip.Length }, tx);
            conn.Execute(
                "INSERT INTO MSG_ATTACHMENTS (ID_MESSAGGIO,ID_DOC_FILE,DESCRIZIONE,ESTENSIONE_FILE)\r\n                           VALUES(@idMsg,@idFile,@description,@ext)",
                new { idMsg = msgId, idFile = fileRecord, description = descr, ext }, tx);
        }
        tx.Commit();
        return DocMessaggioStatus.Success;
    }

    /// <summary>
    /// Stato is 4 once approved, 3 when the verification count reaches NRO_VERIFICHE (1 if null), 2
    /// with at least one verification, else 1. Example: NRO_VERIFICHE 2 and one verification gives
    /// 2. Rows are returned only for admins or holders of L on the folder.
    /// </summary>
    private static DocMessageTarget? LoadMessageTarget(IDbConnection conn, IDbTransaction? tx, int idRevisione, int userId, bool isAdmin) =>
        conn.QuerySingleOrDefault<DocMessageTarget>("""
            SELECT R.ID_REVISIONE IdRevisione,D.ID_CARTELLA IdCartella,R.NRO_REVISIONE NroRevisione,
                   CASE WHEN R.DATA_APPROVAZIONE IS NOT NULL THEN 4
                        WHEN (SELECT COUNT(*) FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE=R.ID_REVISIONE)>=ISNULL(T.NRO_VERIFICHE,1) THEN 3
                        WHEN EXISTS(SELECT 1 FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE=R.ID_REVISIONE) THEN 2 ELSE 1 END Stato,
                   D.COD_DOCUMENTO Codice,D.DESCR_DOCUMENTO Descrizione,R.NOTE Note,
                   R.ID_DOC_FILE IdDocFile,R.ID_FILE_ALT IdFileAlt,R.ID_DOC_TAGS IdDocTags,
                   CAST(CASE WHEN T.USE_ROLES_FOR_MULTI_VER='Y' AND R.MULT_VER='Y' THEN 1 ELSE 0 END AS bit) UseRolesMultiVer
              FROM DOC_REVISIONI R JOIN DOC_DOCUMENTI D ON D.ID_DOCUMENTO=R.ID_DOCUMENTO
              JOIN DOC_TIPI_DOCUMENTO T ON T.ID_TIPO_DOCUMENTO=D.ID_TIPO_DOCUMENTO
             WHERE R.ID_REVISIONE=@idRevisione AND ( @isAdmin=1 OR EXISTS(
                   SELECT 1 FROM DOC_PERMESSI P WHERE P.ID_CARTELLA=D.ID_CARTELLA AND P.ID_UTENTE=@userId AND P.L='Y'))
            """, new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);

    /// <summary>
    /// For role-based multi-verification in state 1 or 2, suggests holders of V who have not yet
    /// verified this revision. Otherwise it uses the right matching the state: 4 → D, 3 → A, else
    /// V. Inactive users and the sender are always excluded.
    /// </summary>
    private static IEnumerable<int> SuggestedMessageUsers(
        IDbConnection conn, IDbTransaction? tx, DocMessageTarget t, int userId)
    {
        if (t.UseRolesMultiVer && t.Stato is 1 or 2)
            return conn.Query<int>("""
                SELECT DISTINCT P.ID_UTENTE FROM DOC_PERMESSI P JOIN NGT_UTENTI U ON U.ID_UTENTE=P.ID_UTENTE
                WHERE P.ID_CARTELLA=@folder AND P.V='Y' AND U.ATTIVO='Y' AND P.ID_UTENTE<>@userId
                  AND NOT EXISTS(SELECT 1 FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE=@rev AND V.ID_VERIFICATORE=P.ID_UTENTE)
                """,
                new { folder = t.IdCartella, rev = t.IdRevisione, userId }, tx, true);
        // The interpolated column name can only be one of the three literal letters chosen here.
        var right = t.Stato == 4 ? "D" : t.Stato == 3 ? "A" : "V";
        return conn.Query<int>($"""
            SELECT DISTINCT P.ID_UTENTE FROM DOC_PERMESSI P JOIN NGT_UTENTI U ON U.ID_UTENTE=P.ID_UTENTE
            WHERE P.ID_CARTELLA=@folder AND P.{right}='Y' AND U.ATTIVO='Y' AND P.ID_UTENTE<>@userId
            """,
            new { folder = t.IdCartella, userId }, tx, true);
    }

    private static (string Subject, string Body) ComposeMessageText(
        IDbConnection conn, IDbTransaction? tx, DocMessageTarget t)
    {
        // Uses the same state mapping as SuggestedMessageUsers, so the wording matches the right
        // used to pick recipients.
        var step = t.Stato == 4 ? "distribuzione" : t.Stato == 3 ? "approvazione" : "verifica";
        // A null path becomes empty, and leading or trailing backslashes are removed.
        var path = (conn.ExecuteScalar<string>(
            "SELECT dbo.sf_CreaPathCartella(@id)", new { id = t.IdCartella }, tx) ?? "").Trim('\\');
        var document = $"{t.Codice} {t.Descrizione}".Trim();
        // The :00 format pads the revision number, so revision 3 appears as "03".
        var subject = $"Richiesta {step} revisione {t.NroRevisione:00} del documento {document}";
        var body = $"Si richiede la {step} del documento in oggetto indicato.\r\n\r\n" +
            $"Cartella: {path}\r\nDocumento: {document}\r\nRevisione: {t.NroRevisione:00}\r\nNote: {t.Note}";
        return (subject, body);
    }

    /// <summary>
    /// isAdmin is sent as 1 or 0 because the shared SQL compares it to an integer.
    /// </summary>
    public List<DocCollegamento> Collegamenti(int idDocumento, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        return conn.Query<DocCollegamento>(CollegamentiSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    public List<DocDistribuzione> Distribuzione(int idDocumento, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        return conn.Query<DocDistribuzione>(DistribuzioneSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>
    /// Returns true for admins even if the revision does not exist. Other users need D on the
    /// revision's folder, so a missing revision gives false.
    /// </summary>
    public bool CanSendRevision(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        const string sql = """
            SELECT CASE WHEN @isAdmin=1 OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI DR
                JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
                JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA=DD.ID_CARTELLA
                WHERE DR.ID_REVISIONE=@idRevisione AND DP.ID_UTENTE=@userId AND DP.D='Y')
            THEN 1 ELSE 0 END
            """;
        return conn.ExecuteScalar<int>(sql, new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
    }
}
