/*
 * Builds and stores the closing notifications for a work order inside the caller's open
 * transaction. Send reads the order's details through ReadDetails and asks InterventoCloseNotice
 * for the notices, the shared body and a subject for each role. Each notice then becomes either an
 * internal message with one recipient row, queued for email forwarding, or a single external email
 * row. Every statement uses the same connection and transaction, so the notifications commit or
 * roll back together with the caller's closing work.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Interventi;

/// <summary>
/// Persistenza e tracce della notifica di chiusura. <see cref="Send"/> gira nella stessa transazione
/// della chiusura: legge i dettagli dopo che UPDATE/CALL sono avvenuti e scrive MSG_MESSAGGI/
/// MSG_DESTINATARI (destinatario diretto) o NTF_EXTRA_EMAILS (solo indirizzo esterno), trace
/// SQL-identica. La decisione sta in <see cref="InterventoCloseNotice"/>.
/// </summary>
internal static class InterventoCloseNotifications
{
    internal static void Send(IDbConnection conn, IDbTransaction tx, int interventoId, int closerUserId)
    {
        var details = ReadDetails(conn, tx, interventoId);
        // A missing work order produces no notifications and no error, and nothing is written.
        if (details is null)
        {
            return;
        }

        var notices = InterventoCloseNotice.Plan(details, closerUserId);
        // The body is built once from the details and shared by every notice; only the subject
        // changes, taken from each notice's role.
        var body = InterventoCloseNotice.Body(details);
        foreach (var notice in notices)
        {
            string subject = InterventoCloseNotice.Subject(notice.Role);
            // Notice types other than Message and ExtraEmail match no case and write nothing.
            switch (notice)
            {
                case InterventoCloseNotice.Message msg:
                    SendMessage(conn, tx, closerUserId, msg.UserId, subject, body);
                    break;
                case InterventoCloseNotice.ExtraEmail extra:
                    // An external address gets one NTF_EXTRA_EMAILS row with EMAIL_STATUS fixed at
                    // 1, and no message or recipient row.
                    conn.Execute("""
                        INSERT INTO NTF_EXTRA_EMAILS (RECIPIENT_TO,EMAIL_SUBJECT,EMAIL_BODY,EMAIL_STATUS)
                        VALUES (@to,@subject,@body,1)
                        """, new { to = extra.Address, subject, body }, tx);
                    break;
            }
        }
    }

    /// <summary>
    /// Testata dell'intervento: cespite (codice e descrizione), priorità, titolo e descrizione
    /// (testo, come il messaggio in uscita), data/utente di chiusura, note di chiusura, flag onclose
    /// del tipo, responsabile e utente/email dell'esecutore. Null se l'intervento non esiste.
    /// </summary>
    private static InterventoCloseDetails? ReadDetails(
        IDbConnection conn, IDbTransaction? tx, int id)
    {
        // Only the join to CES_ANAGRAFICA is inner, so an order without its asset row returns
        // nothing and is handled like a missing order. Every other lookup is a LEFT JOIN whose
        // columns come back NULL when unmatched. CHIUSO_DA prefers the closing user's employee
        // name and falls back to the user description. The executor's user id and email both come
        // from the employee in ID_RESPONSABILE, while the manager is ID_UTENTE_RESPONSABILE.
        var row = conn.QueryFirstOrDefault("""
            SELECT ISNULL(RTRIM(CA.COD_CESPITE),'') + ' - ' + ISNULL(RTRIM(CA.DESCR_CESPITE),'') AS CESPITE,
                RTRIM(MTA.DESCR_TIPO_ATTUAZIONE) AS PRIORITA, RTRIM(MTO.DESCR_TITOLO_OPERAZIONE) AS TITOLO,
                MTO.DESCR_OPERAZIONE_TXT AS DESCRIZIONE, MTO.DATA_CHIUSURA,
                RTRIM(ISNULL(VUD1.DESCR_DIPENDENTE, NU.DESCR_UTENTE)) AS CHIUSO_DA, MTO.NOTE_DI_CHIUSURA,
                MTM.NOTIFY_RESP_ONCLOSE, MTM.NOTIFY_EXE_ONCLOSE, MTO.ID_UTENTE_RESPONSABILE,
                VUD.ID_UTENTE AS ID_ESECUTORE_UTENTE, PA.E_MAIL AS ESECUTORE_EMAIL
            FROM MAN_TESTATA_OPERAZIONI MTO
            JOIN CES_ANAGRAFICA CA ON CA.ID_CESPITE = MTO.ID_CESPITE
            LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = MTO.ID_RESPONSABILE
            LEFT JOIN PER_ANAGRAFICA PA ON PA.ID_DIPENDENTE = MTO.ID_RESPONSABILE
            LEFT JOIN MAN_TIPI_OPERAZIONI MTM ON MTM.ID_TIPO_OPERAZIONE = MTO.ID_TIPO_OPERAZIONE
            LEFT JOIN V_UTENTI_DIPENDENTI VUD1 ON VUD1.ID_UTENTE = MTO.ID_UTENTE_CHIUSURA
            LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = MTO.ID_UTENTE_CHIUSURA
            LEFT JOIN MAN_TIPI_ATTUAZIONE_OP MTA ON MTA.ID_TIPO_ATTUAZIONE = MTO.ID_TIPO_ATTUAZIONE
            WHERE MTO.ID_TESTATA_OP = @id
            """, new { id }, tx);
        if (row is null)
        {
            return null;
        }
        // The dynamic Dapper row is read as a column-name dictionary so the Cols helpers can fetch
        // by alias. NULL text becomes an empty string, except ESECUTORE_EMAIL, which stays null
        // when the employee has no address. DESCRIZIONE is also trimmed.
        Dictionary<string, object> d = Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object>)row);
        return new InterventoCloseDetails(
            id,
            Cols.Str(d, "CESPITE") ?? "",
            Cols.Str(d, "PRIORITA") ?? "",
            Cols.Str(d, "TITOLO") ?? "",
            (Cols.Str(d, "DESCRIZIONE") ?? "").Trim(),
            d["DATA_CHIUSURA"] as DateTime?,
            Cols.Str(d, "CHIUSO_DA") ?? "",
            Cols.Str(d, "NOTE_DI_CHIUSURA") ?? "",
            Cols.IsY(d, "NOTIFY_RESP_ONCLOSE"),
            Cols.IsY(d, "NOTIFY_EXE_ONCLOSE"),
            Cols.Integer(d, "ID_UTENTE_RESPONSABILE"),
            Cols.Integer(d, "ID_ESECUTORE_UTENTE"),
            Cols.Str(d, "ESECUTORE_EMAIL"));
    }

    private static void SendMessage(IDbConnection conn, IDbTransaction tx,
        int senderId, int recipientId, string subject, string body)
    {
        // The id is drawn from MSGN_ID_MESSAGGIO within the transaction, and that same id links
        // the message, its recipient row and the forward queue entry.
        int msgId = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
        conn.Execute("""
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,
                RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
            VALUES (@idMsg,@subject,@body,@senderId,GETDATE(),'N','N',0,0)
            """, new { idMsg = msgId, subject, body, senderId }, tx);
        // Exactly one recipient per message, with all four flags starting at 'N'.
        conn.Execute("""
            INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
            VALUES (@idMsg,@recipientId,'N','N','N','N')
            """, new { idMsg = msgId, recipientId }, tx);
        // This is queued only after both rows exist, in the same transaction, so a rollback also
        // drops the forward request.
        Syrilio.Common.MessageEmailForward.Queue(conn, tx, msgId);
    }
}
