/*
 * Records verification and approval of document revisions, each inside one database transaction
 * that is rolled back on every refusal and committed only after all inserts and updates succeed.
 * Both write paths read the revision's workflow row first, derive a numeric state from it, and map
 * a refused step to a DocWorkflowStatus. Approval fills DOC_REVISIONI, can attach a public file,
 * and then builds an automatic distribution whose e-mail part is returned as a draft. Callers can
 * defer the distribution, later reading the source file via GetDeferredPdfSource and finishing
 * with CompletaApprovazioneDifferita.
 */
using Syrilio.Config;
using Syrilio.Common;
using Dapper;
using System.Data;
using System.IO;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Passes no expected verifiers, so in multi-verifier mode a folder admin ends up with an empty
    /// verifier list and gets Forbidden; the distribution draft is dropped and only the status is
    /// returned.
    /// </summary>
    public DocWorkflowStatus Verifica(int idRevisione, int userId, bool isAdmin, string? note,
        DateTime? dataValidita = null, DateTime? dataApprovazione = null, byte[]? publicFile = null, string? publicFileExt = null)
        => VerificaConAutoDistribuzione(idRevisione, userId, isAdmin, note, dataValidita, dataApprovazione,
            publicFile, publicFileExt, null, false).Status;

    /// <summary>
    /// Returns NotFound, a denial status or Success together with the distribution draft, which is
    /// non-null only when single-mode verification also approved the revision and the distribution
    /// found e-mail recipients.
    /// </summary>
    public DocWorkflowWriteResult VerificaConAutoDistribuzione(int idRevisione, int userId,
        bool isAdmin, string? note,
        DateTime? dataValidita = null, DateTime? dataApprovazione = null,
        byte[]? publicFile = null, string? publicFileExt = null,
        IReadOnlyCollection<int>? expectedVerifierIds = null,
        bool deferPublicFileAndDistribution = false)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var t = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (t is null) { tx.Rollback(); return new(DocWorkflowStatus.NotFound, null); }
        // The state is derived once and feeds both the permission check and VerifyDenialReason, so
        // the returned reason matches the check that failed.
        int rawStato = DeriveWorkflowState(t);
        // Only single mode blocks a repeat verification by the same user; in multi-verifier mode
        // duplicates are handled by the expected-verifier set.
        bool alreadyVerResp = !t.UseRolesMultiVer && t.AlreadyVerifiedByMe;
        if (!RevisioneStato.CanVerify(rawStato, t.CanVerifica, t.CanApprova, alreadyVerResp,
            t.CheckedOut, t.GestioneFile, t.HasFile)) { tx.Rollback();
            return new(VerifyDenialReason(rawStato, t), null); }

        var expected = new HashSet<int>();
        if (t.UseRolesMultiVer)
        {
            // Collects the active users with V permission on the folder who have no verification
            // row yet; COALESCE makes a row count for its expected verifier, or for the verifier
            // itself when no expected verifier was stored.
            expected = conn.Query<int>("""
                SELECT DP.ID_UTENTE FROM DOC_PERMESSI DP
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE=DP.ID_UTENTE AND U.ATTIVO='Y'
                WHERE DP.ID_CARTELLA=@idCartella AND DP.V='Y'
                  AND NOT EXISTS (SELECT 1 FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE=@idRevisione
                    AND COALESCE(DV.ID_EXPECTED_VERIFIER,DV.ID_VERIFICATORE)=DP.ID_UTENTE)
                """, new { t.IdCartella, idRevisione}, tx).ToHashSet();
            // An empty set means every permitted verifier is already covered, so there is nothing
            // left to verify.
            if (expected.Count == 0) { tx.Rollback();
                return new(DocWorkflowStatus.WrongState, null); }
        }

        var verifierIds = Array.Empty<int>();
        if (t.UseRolesMultiVer)
        {
            // A folder admin records verifications for the caller-supplied users; anyone else may
            // record only their own. Example: expected {5,7}, admin passes [5,5,9]: Distinct gives
            // [5,9], 9 is not expected, so the result is Forbidden.
            verifierIds = t.CanAdminFolder
                ? (expectedVerifierIds ?? Array.Empty<int>()).Distinct().ToArray()
                : expected.Contains(userId) && t.CanVRaw ? new[] { userId } : Array.Empty<int>();
            if (verifierIds.Length == 0 || verifierIds.Any(id => !expected.Contains(id)))
            {
                tx.Rollback(); return new(DocWorkflowStatus.Forbidden, null);
            }
        }

        if (t.UseRolesMultiVer)
        {
            // Each row stores the acting user as verifier and the covered user as expected
            // verifier, which removes that user from the expected query on later calls.
            foreach (int verifierId in verifierIds)
            {
                int id = Sequences.NextId(conn, tx, "DOCN_ID_VERIFICA");
                conn.Execute("""
                    INSERT INTO DOC_VERIFICHE
                    (ID_VERIFICA,ID_REVISIONE,ID_VERIFICATORE,ID_EXPECTED_VERIFIER,DATA_VERIFICA,NOTE)
                    VALUES (@idVer,@idRevisione,@userId,@expectedId,GETDATE(),@note)
                    """,
                    new { idVer=id, idRevisione, userId, expectedId=verifierId, note=note ?? "" }, tx);
            }
        }
        else
        {
            int id = Sequences.NextId(conn, tx, "DOCN_ID_VERIFICA");
            conn.Execute("""
                           INSERT INTO DOC_VERIFICHE (ID_VERIFICA,ID_REVISIONE,ID_VERIFICATORE,DATA_VERIFICA,NOTE)
                           VALUES (@idVer,@idRevisione,@userId,GETDATE(),@note)
                           """,
                new { idVer=id, idRevisione, userId, note=note ?? "" }, tx);
        }

        if (t.UseRolesMultiVer && t.VerificaAutoMessage)
        {
            // The users still due to verify after this call; when none remain, no message is sent.
            var remaining = expected.Except(verifierIds).ToArray();
            if (remaining.Length > 0)
            {
                string senderName = conn.ExecuteScalar<string>(
                    "SELECT DESCR_UTENTE FROM NGT_UTENTI WHERE ID_UTENTE=@userId",
                    new { userId }, tx) ?? "";
                string doc = t.DescrDocumento?.Trim() ?? "";
                // Two-digit revision text, so revision 3 shows as "03".
                string rev = t.NroRevisione.ToString("00");
                int msgId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
                string subject = $"Verifica documento {doc} (Rev. {rev}) effettuata da {senderName}";
                string body =
                    $"L’utente {senderName} ha appena verificato il documento:\r\n" +
                    $"{doc} (Rev. {rev})\r\n\r\n" +
                    "Accedi al documento per verificarlo dal collegamento qui sopra.\r\n\r\n" +
                    "Questo è un messaggio automatico inviato da Syrilio.";
                // One message row is shared by all remaining verifiers, each added as an unread
                // recipient, and a link row ties it to the revision.
                conn.Execute("""
                    INSERT INTO MSG_MESSAGGI
                    (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
                    VALUES(@idMsg,@subject,@body,@userId,GETDATE(),'N','N',0,0)
                    """,
                    new { idMsg = msgId, subject, body, userId }, tx);
                foreach (int uid in remaining)
                    conn.Execute("""
                        INSERT INTO MSG_DESTINATARI
                        (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
                        VALUES(@idMsg,@uid,'N','N','N','N')
                        """,
                        new { idMsg = msgId, uid }, tx);
                int linkId = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
                conn.Execute("INSERT INTO MSG_LINK(ID_LINK,ID_MESSAGIO,KORD_APP,ID_ITEM) VALUES(@idLink,@idMsg,12,@idRevisione)",
                    new { idLink = linkId, idMsg = msgId, idRevisione }, tx);
            }
        }

        DocDistribuzioneEmailDraft? distributionDraft = null;
        // Single mode: verify can also approve (VERIFICA_E_APPROVA='Y').
        if (!t.UseRolesMultiVer && RevisioneStato.VerifyAlsoApproves(t.VerificaEApprova, t.CanApprova))
        {
            // DATA_APPROVAZIONE IS NULL leaves an already approved revision's approval date and
            // approver unchanged; a null approval date falls back to the server time.
            conn.Execute("""
                UPDATE DOC_REVISIONI SET DATA_APPROVAZIONE = ISNULL(@dataApprovazione, GETDATE()), ID_APPROVATORE = @userId, DATA_VALIDITA = @dataValidita
                 WHERE ID_REVISIONE = @idRevisione AND DATA_APPROVAZIONE IS NULL
                """, new { idRevisione, userId, dataValidita, dataApprovazione }, tx);

            if (publicFile is { Length: > 0 })
            {
                InsertPublicFile(conn, tx, idRevisione, userId, publicFile, publicFileExt);
            }

            SetPreviousRevisionConserved(conn, tx, idRevisione);
            // When deferred, the revision is approved but has no distribution yet, and the draft
            // stays null.
            if (!deferPublicFileAndDistribution)
            {
                distributionDraft = CreateAutomaticDistribution(conn, tx, idRevisione, userId);
            }
        }

        tx.Commit();
        return new(DocWorkflowStatus.Success, distributionDraft);
    }

    /// <summary>
    /// Picks the tag file when ID_DOC_TAGS is positive, otherwise the base file, and returns null
    /// unless the revision is approved, has no alternate file and has a base file. The title uses
    /// the description, or the code only when the description is null, and becomes "documento" when
    /// the result is blank.
    /// </summary>
    public DocDeferredPdfSource? GetDeferredPdfSource(int idRevisione)
    {
        using var conn = _db.Create(); conn.Open();
        return conn.QueryFirstOrDefault<DocDeferredPdfSource>("""
            SELECT CASE WHEN ISNULL(DR.ID_DOC_TAGS, 0) > 0 THEN DR.ID_DOC_TAGS ELSE DR.ID_DOC_FILE END AS FileId,
                   CASE WHEN ISNULL(DR.ID_DOC_TAGS, 0) > 0 THEN DR.ESTENSIONE_FILE_TAG ELSE DR.ESTENSIONE_FILE END AS Ext,
                   ISNULL(DF.FILE_SIZE, 0) AS Size,
                   ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(DD.DESCR_DOCUMENTO, DD.COD_DOCUMENTO))), ''), 'documento') AS Title
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = CASE WHEN ISNULL(DR.ID_DOC_TAGS, 0) > 0 THEN DR.ID_DOC_TAGS ELSE DR.ID_DOC_FILE END
            WHERE DR.ID_REVISIONE = @idRevisione AND DR.DATA_APPROVAZIONE IS NOT NULL
              AND ISNULL(DR.ID_FILE_ALT, 0) = 0 AND ISNULL(DR.ID_DOC_FILE, 0) > 0
            """, new { idRevisione });
    }

    public DocDistribuzioneEmailDraft? CompletaApprovazioneDifferita(int idRevisione, int userId, byte[] publicPdf)
    {
        using var conn = _db.Create(); conn.Open();
        using var tx = conn.BeginTransaction();
        // UPDLOCK with HOLDLOCK keeps the revision row locked until commit, so concurrent
        // completions for the same revision run one after another.
        var state = conn.QueryFirstOrDefault<(bool Approved, int AltFileId)>(
            "SELECT CAST(CASE WHEN DATA_APPROVAZIONE IS NOT NULL AND ID_APPROVATORE = @userId THEN 1 ELSE 0 END AS BIT),\r\n                   ISNULL(ID_FILE_ALT, 0) FROM DOC_REVISIONI WITH (UPDLOCK, HOLDLOCK) WHERE ID_REVISIONE = @idRevisione",
            new { idRevisione, userId }, tx);
        // Also covers a missing revision: the default tuple has Approved false, so the method
        // returns null without writing.
        if (!state.Approved) { tx.Rollback(); return null; }
        // The PDF is stored only when no alternate file exists yet, so an existing public file is
        // not joined by a second one.
        if (publicPdf is { Length: > 0 } && state.AltFileId == 0)
            InsertPublicFile(conn, tx, idRevisione, userId, publicPdf, ".pdf");
        var draft = CreateAutomaticDistribution(conn, tx, idRevisione, userId);
        tx.Commit();
        return draft;
    }

    /// <summary>
    /// Maps a refused verification to a status. In state 1 or 2, a verifier who may act gets
    /// WrongState, or CheckedOut when the document is checked out; a verifier who already verified
    /// and cannot approve gets AlreadyVerified; anyone else gets Forbidden. Every other state gives
    /// WrongState.
    /// </summary>
    private static DocWorkflowStatus VerifyDenialReason(int stato, WorkflowTargetRow t)
        => stato is 1 or 2 &&
                 t.CanVerifica && (!t.AlreadyVerifiedByMe || t.CanApprova)
            ? (!t.CheckedOut ? DocWorkflowStatus.WrongState : DocWorkflowStatus.CheckedOut)
            : (stato is 1 or 2 && t.CanVerifica &&
               t.AlreadyVerifiedByMe && !t.CanApprova)
                ? DocWorkflowStatus.AlreadyVerified
                : stato is 1 or 2
                  ? DocWorkflowStatus.Forbidden : DocWorkflowStatus.WrongState;

    /// <summary>
    /// Runs inside the caller's transaction and adds a distribution row, list rows and internal
    /// messages; it returns an e-mail draft or null.
    /// </summary>
    internal static DocDistribuzioneEmailDraft? CreateAutomaticDistribution(
        IDbConnection conn, IDbTransaction tx, int idRevisione, int userId)
    {
        // QuerySingle throws when the revision does not exist. COALESCE prefers the alternate
        // file, then the tag file, then the base file.
        var target = conn.QuerySingle<AutoDistributionTarget>("""
            SELECT DD.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
                   DR.NRO_REVISIONE AS NroRevisione, DD.COD_DOCUMENTO AS Codice,
                   DD.DESCR_DOCUMENTO AS Descrizione, DR.NOTE AS NoteRevisione,
                   DR.DATA_APPROVAZIONE AS DataApprovazione,
                   COALESCE(DR.ID_FILE_ALT,DR.ID_DOC_TAGS,DR.ID_DOC_FILE) AS IdFile,
                   COALESCE(DR.ESTENSIONE_FILE_ALT,DR.ESTENSIONE_FILE_TAG,DR.ESTENSIONE_FILE) AS Estensione,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_AUTO_DISTRIBUTION A
                     WHERE A.ID_CARTELLA=DD.ID_CARTELLA AND A.ATTIVA='Y') THEN 1 ELSE 0 END AS bit)
                     AS AutoDistribuzioneAttiva
            FROM DOC_REVISIONI DR JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DR.ID_REVISIONE=@idRevisione
            """, new { idRevisione }, tx);
        // Returns before any write when the folder has no active auto-distribution.
        if (!target.AutoDistribuzioneAttiva) return null;
        // DISTINCT merges identical rows from all active lists for the folder. The name and e-mail
        // come from the employee record for employees, otherwise from the account, preferring a
        // non-blank contact e-mail.
        var recipients = conn.Query<AutoDistributionRecipient>("""
            SELECT DISTINCT R.ID_DIPENDENTE AS IdDipendente, R.ID_CONTO AS IdConto,
                   R.ID_CONTATTO AS IdContatto, R.TIPO_DISTRIBUZIONE AS Tipo,
                   ISNULL(R.NRO_COPIE,1) AS NroCopie, R.NOTE AS Note,
                   CAST(CASE WHEN A.SEND_MESSAGE='Y' THEN 1 ELSE 0 END AS bit) AS SendMessage,
                   PA.ID_UTENTE AS IdUtente,
                   CASE WHEN R.ID_DIPENDENTE IS NOT NULL
                     THEN LTRIM(RTRIM(ISNULL(PA.COGNOME,'')+' '+ISNULL(PA.NOME,'')))
                     ELSE GA.RAGIONE_SOCIALE END AS Nome,
                   CASE WHEN R.ID_DIPENDENTE IS NOT NULL THEN PA.E_MAIL
                     ELSE COALESCE(NULLIF(LTRIM(RTRIM(GC.E_MAIL)),''),GA.E_MAIL) END AS Email,
                   A.NOTES AS NoteDistribuzione
            FROM DOC_LISTE_DISTRIB_RIGHE R
            JOIN DOC_AUTO_DISTRIBUTION A ON A.ID_LISTA_DISTRIB=R.ID_LISTA_DISTRIB
            LEFT JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE=R.ID_DIPENDENTE
            LEFT JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO=R.ID_CONTO
            LEFT JOIN GCF_CONTATTI GC ON GC.ID_CONTATTO=R.ID_CONTATTO AND GC.ID_CONTO=R.ID_CONTO
            WHERE A.ID_CARTELLA=@idCartella AND A.ATTIVA='Y'
            """, new { idCartella=target.IdCartella }, tx).ToList();
        string msg = conn.ExecuteScalar<string>("SELECT TOP 1 DEFAULT_DISTRIBUTION_MESSAGE FROM DOC_PARAMETRI", transaction: tx) ?? "";
        string folder = conn.ExecuteScalar<string>(
            "SELECT dbo.sf_CreaPathCartella(@idCartella)",
            new { idCartella=target.IdCartella }, tx) ?? "";
        // Fills the placeholders in the default message. For example, <REV> with revision 7
        // becomes "07".
        string distributionText = msg.Replace("<CARTELLA>", folder).Replace("<COD>", target.Codice ?? "")
            .Replace("<DOCUMENTO>", target.Descrizione ?? "").Replace("<REV>", target.NroRevisione.ToString("00"))
            .Replace("<DATA_APPROVAZIONE>", ItalianDate.ToItalianDate(target.DataApprovazione)).Replace("<NOTE>", target.NoteRevisione ?? "");
        // Only the first non-null list note is appended, even when several lists apply.
        string firstDocumentNote = recipients.Select(r => r.NoteDistribuzione).FirstOrDefault(n => n is not null) ?? "";
        distributionText = distributionText + "\r\n" + firstDocumentNote;

        int distributionId = Sequences.NextId(conn, tx, "DOCN_ID_DISTRIBUZIONE");
        conn.Execute("""
            INSERT INTO DOC_DISTRIBUZIONE
            (ID_DISTRIBUZIONE,ID_REVISIONE,DATA_DISTRIBUZIONE,ID_DISTRIBUTORE,NOTE,DISTRIBUITA)
            VALUES(@idDistribuzione,@idRevisione,GETDATE(),@userId,@distributionText,'Y')
            """,
            new { idDistribuzione=distributionId, idRevisione, userId, distributionText }, tx);

        // Each recipient gets its own list row with its own sequence id.
        foreach (var r in recipients)
        {
            int listaId = Sequences.NextId(conn, tx, "DOCN_ID_LISTA_DISTRIBUZIONE");
            conn.Execute("""
                INSERT INTO DOC_LISTE_DISTRIBUZIONE
                (ID_LISTA,ID_DISTRIBUZIONE,ID_DIPENDENTE,ID_CONTO,ID_CONTATTO,TIPO_DISTRIBUZIONE,NRO_COPIE,NOTE)
                VALUES(@idLista,@idDistribuzione,@IdDipendente,@IdConto,@IdContatto,@Tipo,@NroCopie,@Note)
                """,
                new { idLista=listaId, idDistribuzione=distributionId, r.IdDipendente, r.IdConto, r.IdContatto, r.Tipo, r.NroCopie, Note=r.Note ?? "" }, tx);
        }

        // Code, description and two-digit revision, trimmed and cut to 200 characters.
        string subject = $"{(target.Codice ?? "").Trim()} {(target.Descrizione ?? "").Trim()} (Distribuzione Rev. {target.NroRevisione:00})".Trim();
        if (subject.Length > 200) subject = subject[..200];
        // Type "M" recipients who have a linked user get one internal message each, carrying the
        // file id and their own note after the distribution text.
        foreach (var r in recipients.Where(r => r.SendMessage && r.Tipo.Trim() == "M" && r.IdUtente is > 0))
        {
            int msgId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
            conn.Execute("""
                INSERT INTO MSG_MESSAGGI
                (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
                VALUES(@idMsg,@subject,@body,@userId,GETDATE(),'N','N',@idFile,0)
                """,
                new { idMsg=msgId, subject, body=distributionText + "\r\n" + r.Note, userId, idFile=target.IdFile ?? 0 },tx);
            conn.Execute("""
                INSERT INTO MSG_DESTINATARI
                (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
                VALUES(@idMsg,@idUtente,'N','N','N','N')
                """,
                new { idMsg=msgId, idUtente=r.IdUtente },tx);
            int linkId = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
            conn.Execute("INSERT INTO MSG_LINK (ID_LINK,ID_MESSAGIO,KORD_APP,ID_ITEM) VALUES(@idLink,@idMsg,12,@idRevisione)", new { idLink=linkId, idMsg=msgId, idRevisione },tx);
        }

        // Type "E" recipients with a non-blank e-mail form the draft. If there are none, the
        // method returns null after its rows are already written.
        var recipientEmails = recipients
            .Where(r => r.SendMessage && r.Tipo.Trim() == "E" && !string.IsNullOrWhiteSpace(r.Email))
            .Select(r => new DocDistribuzioneEmailRecipient((r.Nome ?? "").Trim(), r.Email!.Trim()))
            .ToList();
        if (recipientEmails.Count == 0) return null;
        // Leading dots and spaces are removed, so " .pdf" gives "pdf"; with no extension, the
        // draft has no attachment name.
        string extension = (target.Estensione ?? "").Trim().TrimStart('.');
        string? attachmentName = string.IsNullOrWhiteSpace(extension) ? null :
            SafeFileName($"{target.Descrizione} - Rev {target.NroRevisione:00}", "documento") + "." + extension;
        return new DocDistribuzioneEmailDraft(recipientEmails, subject,
            "Si trasmette in allegato il documento in oggetto indicato.\r\n\r\n" + distributionText,
            idRevisione, attachmentName);
    }

    public DocWorkflowStatus Approva(int idRevisione, int userId, bool isAdmin, DateTime? dataValidita,
        DateTime? dataApprovazione = null, byte[]? publicFile = null, string? publicFileExt = null)
        => ApprovaConAutoDistribuzione(idRevisione, userId, isAdmin, dataValidita, dataApprovazione,
            publicFile, publicFileExt).Status;

    /// <summary>
    /// Returns WrongState unless the state is 3; in state 3 it returns Forbidden without approve
    /// permission, otherwise CheckedOut.
    /// </summary>
    public DocWorkflowWriteResult ApprovaConAutoDistribuzione(int idRevisione, int userId, bool isAdmin,
        DateTime? dataValidita, DateTime? dataApprovazione = null, byte[]? publicFile = null, string? publicFileExt = null,
        bool deferPublicFileAndDistribution = false)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var t = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (t is null) { tx.Rollback(); return new(DocWorkflowStatus.NotFound, null); }
        int stato = DeriveWorkflowState(t);
        if (!RevisioneStato.CanApprove(stato, t.CanApprova, t.CheckedOut))
        { tx.Rollback(); return new(stato != 3 ? DocWorkflowStatus.WrongState : !t.CanApprova
            ? DocWorkflowStatus.Forbidden : DocWorkflowStatus.CheckedOut, null); }

        // The NULL guard together with the row count check turns an approval that another
        // transaction made after the read into WrongState instead of a second approval.
        int n = conn.Execute("""
            UPDATE DOC_REVISIONI SET DATA_APPROVAZIONE = ISNULL(@dataApprovazione, GETDATE()), ID_APPROVATORE = @userId, DATA_VALIDITA = @dataValidita
             WHERE ID_REVISIONE = @idRevisione AND DATA_APPROVAZIONE IS NULL
            """, new { idRevisione, userId, dataValidita, dataApprovazione }, tx);
        if (n != 1) { tx.Rollback();
            return new(DocWorkflowStatus.WrongState, null); }

        if (publicFile is { Length: > 0 })
        {
            InsertPublicFile(conn, tx, idRevisione, userId, publicFile, publicFileExt);
        }

        // Runs after the public file is stored and before the distribution, all in the same
        // transaction.
        SetPreviousRevisionConserved(conn, tx, idRevisione);
        var distributionDraft = deferPublicFileAndDistribution
            ? null : CreateAutomaticDistribution(conn, tx, idRevisione, userId);
        tx.Commit();
        return new(DocWorkflowStatus.Success, distributionDraft);
    }

    /// <summary>Delete the approved revision's public-file row and clear
    /// its DOC_REVISIONI pointer.</summary>
    private static void DeletePublicFile(IDbConnection conn, IDbTransaction tx, int idRevisione)
    {
        // The delete runs first because its subquery reads ID_FILE_ALT, which the next update sets
        // to NULL.
        conn.Execute("""
                         DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN
                         (SELECT ID_FILE_ALT FROM DOC_REVISIONI WHERE ID_REVISIONE = @idRevisione AND ID_FILE_ALT IS NOT NULL)
                         """,
            new { idRevisione }, tx);
        // Clears every column for the alternate file, so GetDeferredPdfSource treats the revision
        // as having no public file again.
        conn.Execute("""
                        UPDATE DOC_REVISIONI SET ID_FILE_ALT = NULL, ESTENSIONE_FILE_ALT = NULL,
                          ID_UTENTE_FILE_ALT = NULL, DATA_INS_FILE_ALT = NULL
                        WHERE ID_REVISIONE = @idRevisione
                        """, new { idRevisione }, tx);
    }
}
