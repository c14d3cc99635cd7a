/*
 * Cancels the verification and approval steps of a document revision's workflow, and also handles
 * web checkout completion, file-edit permission checks and the list of internal distribution
 * recipients. Each cancel method opens a connection and a transaction, loads the workflow target,
 * derives its state and tests the rules in a fixed order. Any failed check rolls back and returns
 * a distinct status; otherwise the method writes and commits. Cancelling verifications collects
 * the message recipients before deleting the DOC_VERIFICHE rows, then writes the notification
 * message, its recipients and its link in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.Common.Visibility;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Cancels every verification of the revision at once; nothing is written unless all checks
    /// pass.
    /// </summary>
    public DocWorkflowStatus AnnullaVerifiche(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var workflow = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (workflow is null)
        {
            tx.Rollback();
            return DocWorkflowStatus.NotFound;
        }
        var stato = DeriveWorkflowState(workflow);
        // The right that allows cancelling all verifications depends on the multi-verifier role
        // mode: folder admin rights in that mode, the verify right otherwise.
        var canAdmin = workflow.UseRolesMultiVer ? workflow.CanAdminFolder : workflow.CanVerifica;
        if (!RevisioneStato.CanCancelVerifications(stato, canAdmin, workflow.CheckedOut))
        {
            tx.Rollback();
            // The refusal reason is chosen in order: a state other than InVerifica or Verificato
            // gives WrongState; otherwise a missing right gives Forbidden; otherwise the result is
            // CheckedOut.
            return stato is not RevisioneStato.InVerifica and not RevisioneStato.Verificato
                ? DocWorkflowStatus.WrongState
                : !canAdmin
                    ? DocWorkflowStatus.Forbidden
                    : DocWorkflowStatus.CheckedOut;
        }
        // Recipients are read before the delete because, in both modes, the query reads the
        // DOC_VERIFICHE rows that the delete removes.
        var recipients = VerificationCancellationRecipients(conn, tx, idRevisione, workflow.UseRolesMultiVer);
        conn.Execute("DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE = @idRevisione", new { idRevisione }, transaction: tx);
        // The subject is plural when more than one verification is expected or role mode is on;
        // for example, NroVerifiche 1 without role mode gives "annullata verifica".
        CreateVerificationCancellationMessage(conn, tx, idRevisione, userId, recipients, allVerifications: true,
            plural: workflow.NroVerifiche > 1 || workflow.UseRolesMultiVer);
        tx.Commit();
        return DocWorkflowStatus.Success;
    }

    /// <summary>
    /// Cancels only the caller's own verification row. Unlike AnnullaVerifiche, there is no
    /// checkout test, and the right checked is CanVRaw.
    /// </summary>
    public DocWorkflowStatus AnnullaMiaVerifica(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var workflow = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (workflow is null)
        {
            tx.Rollback();
            return DocWorkflowStatus.NotFound;
        }
        var stato = DeriveWorkflowState(workflow);
        if (stato is not RevisioneStato.InVerifica and not RevisioneStato.Verificato)
        {
            tx.Rollback();
            return DocWorkflowStatus.WrongState;
        }
        if (!workflow.CanVRaw)
        {
            tx.Rollback();
            return DocWorkflowStatus.Forbidden;
        }
        var recipients = VerificationCancellationRecipients(conn, tx, idRevisione, workflow.UseRolesMultiVer);
        // In role mode the row is matched on the expected verifier when one is set, and on the
        // actual verifier otherwise, so an assigned expected verifier can also cancel their slot.
        var rows = conn.Execute(
            workflow.UseRolesMultiVer
                ? "DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE = @r AND COALESCE(ID_EXPECTED_VERIFIER,ID_VERIFICATORE) = @u"
                : "DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE = @r AND ID_VERIFICATORE = @u",
            new { r = idRevisione, u = userId }, transaction: tx);
        // Zero deleted rows means the caller had no verification on this revision; the method
        // reports WrongState and writes no message.
        if (rows == 0)
        {
            tx.Rollback();
            return DocWorkflowStatus.WrongState;
        }
        CreateVerificationCancellationMessage(conn, tx, idRevisione, userId, recipients, allVerifications: false, plural: false);
        tx.Commit();
        return DocWorkflowStatus.Success;
    }

    /// <summary>
    /// Without role mode, the recipients are the distinct actual verifiers. In role mode, they are
    /// the active users with V='Y' on the document's folder plus each expected-or-actual verifier.
    /// UNION and DISTINCT drop duplicates, and null ids are filtered out.
    /// </summary>
    private static List<int> VerificationCancellationRecipients(IDbConnection conn,
        IDbTransaction tx, int idRevisione, bool useRolesMultiVer)
    {
        if (!useRolesMultiVer)
            return conn.Query<int>("""
                SELECT DISTINCT ID_VERIFICATORE FROM DOC_VERIFICHE
                WHERE ID_REVISIONE=@idRevisione AND ID_VERIFICATORE IS NOT NULL
                """, new { idRevisione }, tx).ToList();
        return conn.Query<int>("""
            SELECT DISTINCT X.ID_UTENTE FROM (
                SELECT DP.ID_UTENTE
                FROM DOC_REVISIONI DR
                JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
                JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA=DD.ID_CARTELLA AND DP.V='Y'
                JOIN NGT_UTENTI U ON U.ID_UTENTE=DP.ID_UTENTE AND U.ATTIVO='Y'
                WHERE DR.ID_REVISIONE=@idRevisione
                UNION
                SELECT COALESCE(DV.ID_EXPECTED_VERIFIER,DV.ID_VERIFICATORE)
                FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE=@idRevisione
            ) X WHERE X.ID_UTENTE IS NOT NULL
            """, new { idRevisione }, tx).ToList();
    }

    private static void CreateVerificationCancellationMessage(IDbConnection conn,
        IDbTransaction tx, int idRevisione, int userId, IReadOnlyCollection<int> recipients,
        bool allVerifications, bool plural)
    {
        // With no recipients, no message, link or sequence id is created.
        if (recipients.Count == 0)
            return;
        // Dapper's QuerySingle throws unless exactly one row comes back. The LEFT JOIN keeps that
        // row even when userId matches no user, in which case Utente is null and the single-cancel
        // text starts with an empty name.
        var info = conn.QuerySingle<VerificationCancellationMessageRow>("""
            SELECT DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
                   DR.NRO_REVISIONE AS NroRevisione, dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS Percorso,
                   COALESCE(DR.ID_FILE_ALT,DR.ID_DOC_FILE) AS IdFile, U.DESCR_UTENTE AS Utente
            FROM DOC_REVISIONI DR JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            LEFT JOIN NGT_UTENTI U ON U.ID_UTENTE=@userId
            WHERE DR.ID_REVISIONE=@idRevisione
            """, new { idRevisione, userId }, tx);
        // A code of " AB1 " gives the subject "Documento (AB1) - annullata verifica"; a blank code
        // gives "Documento - annullata verifica". The body shows the untrimmed code.
        var codice = string.IsNullOrWhiteSpace(info.Codice) ? "" : $" ({info.Codice.Trim()})";
        var subject = $"Documento{codice} - {(plural ? "annullate tutte le verifiche" : "annullata verifica")}";
        var action = allVerifications ? "Sono state annullate le verifiche" : $"{info.Utente?.Trim()} ha annullato la propria verifica";
        var body = $"{action} del documento.\r\n\r\nCartella: {info.Percorso}\r\nCodice: {info.Codice}\r\nDescrizione: {info.Descrizione}\r\nRevisione: {info.NroRevisione:00}";
        // The message id and link id come from named sequences read on the same connection and
        // transaction as the inserts. A null file id is stored as 0.
        var msgId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
        conn.Execute("""
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,
                                      RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
            VALUES(@idMsg,@subject,@body,@userId,GETDATE(),'N','N',@idFile,0)
            """,
            new { idMsg = msgId, subject, body, userId, idFile = info.IdFile ?? 0 }, tx);
        // Distinct guards against a caller-supplied collection with repeated ids, which would
        // otherwise produce duplicate recipient rows.
        foreach (var recipient in recipients.Distinct())
            conn.Execute("""
                INSERT INTO MSG_DESTINATARI(ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
                VALUES(@idMsg,@recipient,'N','N','N','N')
                """, new { idMsg = msgId, recipient }, tx);
        // The link row ties the message to the revision id under application code 12.
        var linkId = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
        conn.Execute(
            "INSERT INTO MSG_LINK(ID_LINK,ID_MESSAGIO,KORD_APP,ID_ITEM) VALUES(@idLink,@idMsg,12,@idRevisione)",
            new { idLink = linkId, idMsg = msgId, idRevisione }, tx);
    }

    /// <summary>
    /// Clears an approval, and optionally its distributions, in one transaction. A global parameter
    /// can forbid this before any connection work begins.
    /// </summary>
    public DocWorkflowStatus AnnullaApprovazione(
        int idRevisione, int userId, bool isAdmin, bool confirmDeleteDistribuzioni)
    {
        using var conn = _db.Create();
        // This read runs on the unopened connection outside the transaction; Dapper opens and
        // closes a closed connection itself. The value "Y" (after trimming, in any case) forbids
        // the operation, while null or no parameter row allows it.
        var impedisciDisapprovazione = conn.ExecuteScalar<string?>(
            "SELECT TOP 1 IMPEDISCI_DISAPPROVAZIONE FROM DOC_PARAMETRI");
        if (string.Equals(impedisciDisapprovazione?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            return DocWorkflowStatus.Forbidden;

        conn.Open();
        using var tx = conn.BeginTransaction();

        var workflow = ReadWorkflowTarget(conn, tx, idRevisione, userId, isAdmin);
        if (workflow is null)
        {
            tx.Rollback();
            return DocWorkflowStatus.NotFound;
        }
        var stato = DeriveWorkflowState(workflow);
        if (!RevisioneStato.CanCancelApproval(stato, workflow.CanApprova))
        {
            tx.Rollback();
            // An approved revision refused by the rule means a missing right (Forbidden); any
            // other state gives WrongState.
            return stato == RevisioneStato.Approvato
                ? DocWorkflowStatus.Forbidden
                : DocWorkflowStatus.WrongState;
        }

        // NeedsDistribConfirm needs the caller's confirmation flag. List entries are deleted
        // before the distributions because the subquery selects them through DOC_DISTRIBUZIONE.
        // Any decision other than the two named here proceeds without touching distributions.
        var distrib = RevisioneStato.EvaluateCancelApprovalDistrib(workflow.NroDistrib, workflow.CanSend);
        if (distrib == CancelApprovalDecision.NeedsDistribConfirm)
        {
            if (!confirmDeleteDistribuzioni)
            {
                tx.Rollback();
                return DocWorkflowStatus.DistributedNeedsConfirm;
            }
            conn.Execute(
                """
                DELETE FROM DOC_LISTE_DISTRIBUZIONE
                WHERE ID_DISTRIBUZIONE IN (SELECT ID_DISTRIBUZIONE FROM DOC_DISTRIBUZIONE WHERE ID_REVISIONE = @idRevisione)
                """,
                new { idRevisione }, tx);
            conn.Execute(
                "DELETE FROM DOC_DISTRIBUZIONE WHERE ID_REVISIONE = @idRevisione",
                new { idRevisione }, tx);
        }
        else if (distrib == CancelApprovalDecision.BlockedDistributed)
        {
            tx.Rollback();
            return DocWorkflowStatus.DistributedBlocked;
        }

        // cancel approval: clear DATA_APPROVAZIONE (never deletes the record).
        var rows = conn.Execute(
            """
            UPDATE DOC_REVISIONI SET DATA_APPROVAZIONE = NULL, ID_APPROVATORE = NULL
             WHERE ID_REVISIONE = @idRevisione AND DATA_APPROVAZIONE IS NOT NULL
            """,
            new { idRevisione }, tx);
        // A count other than 1 means DATA_APPROVAZIONE was already null, for example because
        // another request cleared it. The rollback then also undoes the distribution deletes
        // above.
        if (rows != 1)
        {
            tx.Rollback();
            return DocWorkflowStatus.WrongState;
        }

        // These helpers run only after the approval is cleared and share its transaction, so they
        // are not committed unless the whole method reaches Commit.
        DeletePublicFile(conn, tx, idRevisione);
        DeleteSubstitutedFile(conn, tx, idRevisione);
        RestorePreviousRevisionValidity(conn, tx, idRevisione);

        // Verifications are deleted too only when this rule, given the combined verify-and-approve
        // setting and the verify right, says so.
        if (RevisioneStato.CancelApprovalAlsoCancelsVerifiche(workflow.VerificaEApprova, workflow.CanVerifica))
        {
            conn.Execute("DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE = @idRevisione",
                new { idRevisione }, tx);
        }

        tx.Commit();
        return DocWorkflowStatus.Success;
    }

    /// <summary>
    /// True only while the revision is checked out to this user from the web ('web'); a checkout
    /// under any other computer name returns false.
    /// </summary>
    public bool CanEditCheckedOutRevision(int idRevisione, int userId)
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_REVISIONI
                WHERE ID_REVISIONE=@idRevisione
                  AND ID_UTENTE_ESTR=@userId AND COMPUTER_NAME='web'
            ) THEN 1 ELSE 0 END
            """, new { idRevisione, userId }) == 1;
    }

    public DocCheckoutStatus CompleteRevisionCheckout(int idRevisione, int userId)
    {
        using var conn = _db.Create();
        // Completing clears the checkout and marks the row 'web-saving'; the WHERE repeats the
        // edit check so a lost or foreign checkout updates nothing and returns NotOwned.
        var rows = conn.Execute("""
            UPDATE DOC_REVISIONI
               SET ID_UTENTE_ESTR=NULL, DATA_ESTRAZIONE=NULL, COMPUTER_NAME='web-saving',
                   ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE()
             WHERE ID_REVISIONE=@idRevisione
               AND ID_UTENTE_ESTR=@userId AND COMPUTER_NAME='web'
            """, new { idRevisione, userId });
        // No matching row, including a revision that does not exist, gives NotOwned.
        return rows == 1 ? DocCheckoutStatus.Success : DocCheckoutStatus.NotOwned;
    }

    /// <summary>
    /// Admins are allowed without a database query, even for a nonexistent document. Other users
    /// need R or M permission on the document's folder.
    /// </summary>
    public bool CanEditDocumentFile(int idDocumento, int userId, bool isAdmin)
    {
        if (isAdmin) return true;
        using var conn = _db.Create();
        return conn.ExecuteScalar<int>(@"SELECT CASE WHEN EXISTS (
                  SELECT 1 FROM DOC_DOCUMENTI DD
                    INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DD.ID_CARTELLA
                  WHERE DD.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId
                    AND (DP.R = 'Y' OR DP.M = 'Y')) THEN 1 ELSE 0 END",
            new { idDocumento, userId }) == 1;
    }

    /// <summary>Internal-recipient selection list.</summary>
    public List<DocDistribRapidaUser> DistribuzioneUtenti(VisibilityContext visibility)
    {
        // Each employee is listed even without a linked user: IdUtente becomes 0 and the name
        // falls back to surname plus first name, trimmed, so a missing first name leaves just the
        // surname.
        using var conn = _db.Create();
        const string baseSql = @"
            SELECT ISNULL(NU.ID_UTENTE,0) AS IdUtente,
                   COALESCE(NU.DESCR_UTENTE, LTRIM(RTRIM(ISNULL(PA.COGNOME,'') + ' ' + ISNULL(PA.NOME,'')))) AS DescrUtente,
                   NR.DESCR_REPARTO AS DescrReparto, PA.ID_DIPENDENTE AS IdDipendente
            FROM PER_ANAGRAFICA PA
            LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE=PA.ID_UTENTE
            LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO=NU.ID_REPARTO
            WHERE ";
        // baseSql ends in WHERE, so the visibility fragment must supply the condition, and its
        // placeholders must match the parameters that visibility.Parameters() returns.
        var sql = baseSql + InternalRecipientWhere(visibility) + "\r\n            ORDER BY DescrUtente";
        return conn.Query<DocDistribRapidaUser>(sql, visibility.Parameters()).ToList();
    }
}
