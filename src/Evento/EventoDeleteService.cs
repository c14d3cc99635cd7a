/*
 * Deletes an event together with the rows that depend on it, after first deciding whether deletion
 * is blocked. The public DeleteBlockReason opens a connection, throws not-found when the event
 * header is missing, and hands off to the private overload, which returns null when deletion is
 * allowed and a message when it is not. Delete repeats the existence and block checks before
 * opening a transaction. Inside that single transaction it rewinds counters, removes non-model
 * references and module cdata values, then deletes notifications and child rows, and removes the
 * header last. Nothing is committed until the final step, so a failure partway leaves every row in
 * place.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Domain;
using Syrilio.Riferimenti;

namespace Syrilio.Evento;

/// <summary>
/// Cancellazione dell'evento:
///  1) blocco se il parametro EVA_PARAMETRI.IMPEDISCI_ELIMINAZIONE = 'Y' o se esistono
///     riferimenti non-modello verso l'evento
///  2) ripristino dei progressivi
///  3) rimozione dei riferimenti
///  4) rimozione dei valori cdata del modulo
///  5) rimozione notifiche/domande/attività/costi/documenti/file/righe/pub_info/flow/steps/fogli/messaggi
///  6) testata evento
/// </summary>
public sealed class EventoDeleteService(IDbConnectionFactory db, RiferimentiWriteRepository refs)
{
    /// <summary>
    /// Finds status rows through NTF_RECIPIENTS and EVA_ATTIVITA, so it must run before both the
    /// recipients delete and the activities delete.
    /// </summary>
    public const string DeleteNtfStatusSql = """
        DELETE FROM NTF_STATUS WHERE ID_RECIPIENT IN (
                         SELECT ID_RECIPIENT FROM NTF_RECIPIENTS WHERE KORD_APP = 14
                           AND DETAIL_ID IN (SELECT ID_ATTIVITA FROM EVA_ATTIVITA WHERE ID_EVENTO=@id))
        """;
    /// <summary>
    /// Picks out recipients whose DETAIL_ID is one of this event's activities, so it must run
    /// before EVA_ATTIVITA is emptied.
    /// </summary>
    public const string DeleteNtfRecipientsSql = """
        DELETE FROM NTF_RECIPIENTS WHERE KORD_APP = 14
                         AND DETAIL_ID IN (SELECT ID_ATTIVITA FROM EVA_ATTIVITA WHERE ID_EVENTO=@id)
        """;

    // Indica se tra i riferimenti non-modello verso l'evento (@id) ce n'è uno con proprietario nascosto.
    internal static readonly string IncomingFromHiddenSql = $"""
        SELECT CASE WHEN EXISTS (
            SELECT 1 FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_FOR_ALL = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.KORD_APP = 14
              AND {DeleteBlockMessage.HiddenReferenceOwner("ER", "ERT")})
        THEN 1 ELSE 0 END
        """;
    private const string DeletionNotAllowed = "L'eliminazione degli eventi non è consentita.";

    /// <summary>
    /// Returns null when the event can be deleted and a message when it cannot; throws NotFound
    /// when the header row is absent.
    /// </summary>
    public string? DeleteBlockReason(int idEvento)
    {
        using IDbConnection conn = db.Create();
        conn.Open();
        // With no matching row, ExecuteScalar<int?> yields null, and that is what marks the event
        // as missing.
        if (conn.ExecuteScalar<int?>("SELECT 1 FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id", new { id = idEvento }) is null)
            throw ApiException.NotFound("Evento non trovato.");
        return DeleteBlockReason(conn, idEvento);
    }

    /// <summary>
    /// The checks run in order: the global parameter first, then the count of incoming references.
    /// The hidden-owner query runs only when that count is non-zero.
    /// </summary>
    private static string? DeleteBlockReason(IDbConnection conn, int idEvento, IDbTransaction? tx = null)
    {
        // 1) parametro IMPEDISCI_ELIMINAZIONE
        if ((conn.ExecuteScalar<string?>("SELECT TOP 1 RTRIM(ISNULL(IMPEDISCI_ELIMINAZIONE,'N')) FROM EVA_PARAMETRI", transaction: tx) ?? "N").Trim() == "Y")
            return DeletionNotAllowed;
        // 2) riferimenti non-modello verso questo evento.
        if (conn.ExecuteScalar<int>("""
            SELECT COUNT(*) FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_FOR_ALL = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.KORD_APP = 14
            """, new { id = idEvento }, tx) == 0) return null;
        // For example, if two non-model references point here and one has a hidden owner, the
        // result is 1 and the message carries the hidden hint.
        bool hasHidden = conn.ExecuteScalar<int>(IncomingFromHiddenSql, new { id = idEvento }, tx) == 1;
        return DeleteBlockMessage.WithHiddenHint(
            "Questo record è collegato ad altri, non è possibile eliminarlo. Verifica le dipendenze nella tab Collegamenti.",
            hasHidden);
    }

    public void Delete(int idEvento, int userId)
    {
        using IDbConnection conn = db.Create();
        conn.Open();
        if (conn.ExecuteScalar<int?>("SELECT 1 FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id", new { id = idEvento }) is null)
            throw ApiException.NotFound("Evento non trovato.");
        // The block check runs on the plain connection before any transaction exists, so a blocked
        // delete has changed nothing.
        string? block = DeleteBlockReason(conn, idEvento);
        // Blocked deletes surface as a validation error under the key "eliminazione", not as a
        // null return.
        if (block is not null) throw ApiException.Validation("eliminazione", block);

        using IDbTransaction tx = conn.BeginTransaction();

        // 0) ripristino dei progressivi
        EvaCounters.TryRewindLast(conn, tx, idEvento);

        // 1) riferimenti
        foreach (int refId in conn.Query<int>("""
            SELECT ER.ID_EVA_REFERENCES FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.MODULE_KORD_ID = 14
            """, new { id = idEvento }, tx).ToList())
            refs.DeleteReference(refId, RefValueTables.All, conn, tx);

        // 2) valori cdata del modulo
        foreach (string t in RecordDelete.CdataValueTables)
            conn.Execute($"DELETE FROM {t} WHERE ID_MODULE_REC_ID=@id AND RTRIM(ISNULL(ISMODELLO,'N'))<>'Y' AND ID_CDATA_FLD IN ("+
                "SELECT f.ID_CDATA_FLD FROM CDATA_FIELDS f"+
                "  JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC WHERE s.KORD_APP = 14)"
                , new { id = idEvento }, tx);

        // 3) notifiche e tabelle collegate
        conn.Execute(DeleteNtfStatusSql, new { id = idEvento }, tx);
        // Runs after the status delete, because that statement finds its rows through these
        // recipients.
        conn.Execute(DeleteNtfRecipientsSql, new { id = idEvento }, tx);
        conn.Execute("DELETE FROM EVA_DOMANDE_EVENTO WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        // Activities are removed only after both notification deletes, whose subqueries read
        // EVA_ATTIVITA.
        conn.Execute("DELETE FROM EVA_ATTIVITA WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM EVA_COSTI WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM EVA_DOCUMENTI WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        // The file rows are found through DOC_ALTRI_FILE, so this must precede the delete of those
        // link rows; ids of 0 or less are skipped.
        conn.Execute("""
            DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN (
                     SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE WHERE ID_EVENTO=@id AND ID_DOC_FILE > 0)
            """, new { id = idEvento }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM EVA_RIGHE_EVENTO WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM EVA_PUBLIC_INFO WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM WKF_FLOW WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        conn.Execute("DELETE FROM WKF_STEPS WHERE ID_EVENTO=@id", new { id = idEvento }, tx);

        // fogli di calcolo e relativi file
        var fileIds = conn.Query<int>("SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=14 AND ID_ITEM=@id AND ID_DOC_FILE > 0", new { id = idEvento }, tx).ToList();
        // The file ids were saved into a list beforehand, because once these rows are gone nothing
        // links the files to the event.
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=14 AND ID_ITEM=@id", new { id = idEvento }, tx);
        // The IN @ids query is skipped when the list is empty.
        if (fileIds.Count > 0)
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @ids", new { ids = fileIds }, tx);

        // messaggi collegati; quelli rimasti senza collegamenti vengono eliminati.
        var msgIds = conn.Query<int>("SELECT ID_MESSAGIO FROM MSG_LINK WHERE KORD_APP=14 AND ID_ITEM=@id", new { id = idEvento }, tx).ToList();
        // The message ids were captured before this delete for the orphan check that follows.
        conn.Execute("DELETE FROM MSG_LINK WHERE KORD_APP=14 AND ID_ITEM=@id", new { id = idEvento }, tx);
        if (msgIds.Count > 0)
        {
            // A message is orphaned only if no MSG_LINK row remains for any item. A message also
            // linked to another record keeps that link and survives.
            var orph = conn.Query<int>(
                "SELECT m.ID_MESSAGGIO FROM MSG_MESSAGGI m WHERE m.ID_MESSAGGIO IN @ids AND NOT EXISTS (SELECT 1 FROM MSG_LINK l WHERE l.ID_MESSAGIO = m.ID_MESSAGGIO)", new { ids = msgIds }, tx).ToList();
            if (orph.Count > 0)
            {
                // Recipients go before their messages.
                conn.Execute("DELETE FROM MSG_DESTINATARI WHERE ID_MESSAGGIO IN @ids", new { ids = orph }, tx);
                conn.Execute("DELETE FROM MSG_MESSAGGI WHERE ID_MESSAGGIO IN @ids", new { ids = orph }, tx);
            }
        }

        // 4) testata
        conn.Execute("DELETE FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO=@id", new { id = idEvento }, tx);
        // The header is deleted last, and this commit makes the whole cascade visible at once.
        tx.Commit();
    }
}
