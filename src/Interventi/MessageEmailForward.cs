using System.Data;
using Dapper;

namespace Syrilio.Common;

/// <summary>
/// Queues an internal message for forwarding by e-mail: each recipient row whose user takes
/// e-mail notifications (NGT_UTENTI.EMAIL_NOTIFICATIONS 'Y' or 'W') is marked EMAIL_STATUS=1.
/// Runs after the recipient rows are written, inside the caller's transaction.
/// </summary>
public static class MessageEmailForward
{
    public static void Queue(IDbConnection conn, IDbTransaction? tx, int idMsg) =>
        conn.Execute(@"UPDATE D SET EMAIL_STATUS=1 FROM MSG_DESTINATARI D JOIN NGT_UTENTI U ON U.ID_UTENTE=D.ID_UTENTE
            WHERE D.ID_MESSAGGIO=@idMsg AND U.EMAIL_NOTIFICATIONS IN ('Y','W')", new { idMsg }, tx);
}
