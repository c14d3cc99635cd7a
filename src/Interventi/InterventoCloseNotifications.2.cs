/*
 * Loads the details of a closed intervention, asks InterventoCloseNotice.Plan for the recipients,
 * and writes each notice as rows on the caller's connection and transaction. The notifications
 * therefore commit or roll back together with the caller's own work. An internal user gets a
 * message row and a recipient row. An external address gets a row in NTF_EXTRA_EMAILS. The method
 * only inserts and updates rows; it opens no connection and commits nothing.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Interventi;

/// <summary>
/// Close-out notification, DB shell: writes the planned messages and the queued e-mails within the caller's
/// transaction.
/// </summary>
internal static class InterventoCloseNotifications {
    internal static void Send(IDbConnection conn, IDbTransaction tx, int interventoId, int closerUserId) {
        InterventoCloseDetails? d = ReadDetails(conn, tx, interventoId);
        // An unknown intervention id produces no notifications and no error. The same happens when
        // the inner join on CES_ANAGRAFICA finds no cespite.
        if (d == null) return;
        List<InterventoCloseNotice.Notice> notices = InterventoCloseNotice.Plan(d, closerUserId);
        // The body is built once and shared by every notice; only the subject changes with the
        // role.
        string body = InterventoCloseNotice.Body(d);
        foreach (InterventoCloseNotice.Notice n in notices) {
            string subject = InterventoCloseNotice.Subject(n.Role);
            // A Notice of any other subtype matches no case and writes nothing.
            switch (n) {
                case InterventoCloseNotice.Message m:
                    SendMessage(conn, tx, closerUserId, m.UserId, subject, body);
                    break;
                case InterventoCloseNotice.ExtraEmail em:
                    conn.Execute(@"INSERT INTO NTF_EXTRA_EMAILS (RECIPIENT_TO,EMAIL_SUBJECT,EMAIL_BODY,EMAIL_STATUS)
                        VALUES (@to,@subject,@body,1)", new { to = em.Address, subject, body }, tx);
                    break;
            }
        }
    }

    private static InterventoCloseDetails? ReadDetails(IDbConnection conn, IDbTransaction tx, int id) {
        // Both executor columns come from MTO.ID_RESPONSABILE: VUD supplies the user id and PA the
        // e-mail. The closer's name prefers the employee description and falls back to the user
        // description.
        dynamic? d = conn.QueryFirstOrDefault(@"SELECT ISNULL(RTRIM(CA.COD_CESPITE),'') + ' - ' + ISNULL(RTRIM(CA.DESCR_CESPITE),'') AS CESPITE,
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
            WHERE MTO.ID_TESTATA_OP = @id", new { id }, tx);
        if (d == null) return null;
        // The row becomes a dictionary so the Cols helpers can read columns by name. DESCRIZIONE
        // is trimmed in C# because the query reads it without RTRIM.
        Dictionary<string, object> r = DapperExtensions.AsDict((IDictionary<string, object>)d);
        return new InterventoCloseDetails(id, Cols.Str(r, "CESPITE") ?? "",
            Cols.Str(r, "PRIORITA") ?? "", Cols.Str(r, "TITOLO") ?? "", (Cols.Str(r, "DESCRIZIONE") ?? "").Trim(),
            r["DATA_CHIUSURA"] as DateTime?, Cols.Str(r, "CHIUSO_DA") ?? "", Cols.Str(r, "NOTE_DI_CHIUSURA") ?? "",
            Cols.IsY(r, "NOTIFY_RESP_ONCLOSE"), Cols.IsY(r, "NOTIFY_EXE_ONCLOSE"),
            Cols.Integer(r, "ID_UTENTE_RESPONSABILE"), Cols.Integer(r, "ID_ESECUTORE_UTENTE"), Cols.Str(r, "ESECUTORE_EMAIL"));
    }

    private static void SendMessage(IDbConnection conn, IDbTransaction tx, int senderId, int recipientId, string subject, string body) {
        // The message id comes from the sequence inside the same transaction and keys both inserts
        // below.
        var idMsg = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
        conn.Execute(@"INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO,OGGETTO,TESTO,ID_UTENTE,DATA_MESSAGGIO,ELIMINATO,
                RICHIEDI_CONFERMA,ID_FILE_DOC,ID_ORIGINE_DOC)
            VALUES (@idMsg,@subject,@body,@senderId,GETDATE(),'N','N',0,0)",
            new { idMsg, subject, body, senderId }, tx);
        conn.Execute(@"INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO,ID_UTENTE,ELIMINATO,NOTIFICATO,LETTO,APERTO)
            VALUES (@idMsg,@recipientId,'N','N','N','N')", new { idMsg, recipientId }, tx);
        // This must run after the recipient insert. It also flags the recipient row for e-mail
        // when the user's EMAIL_NOTIFICATIONS is 'Y' or 'W'; otherwise the row is left unchanged.
        conn.Execute(@"UPDATE D SET EMAIL_STATUS=1 FROM MSG_DESTINATARI D JOIN NGT_UTENTI U ON U.ID_UTENTE=D.ID_UTENTE
            WHERE D.ID_MESSAGGIO=@idMsg AND U.EMAIL_NOTIFICATIONS IN ('Y','W')", new { idMsg }, tx);
    }
}
