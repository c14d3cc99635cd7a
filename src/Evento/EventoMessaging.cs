/*
 * Writes an in-app message about an event: one message row, one recipient row per user, then a
 * link row tying the message to the event under the events app code.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Evento;

/// Messaggio in-app agli utenti che vedono l'evento.
/// Firma qualificata Syrilio.Common.Sequences: il filo ha un proprio Sequences.NextId.
public static class EventoMessaging
{
    public const int KordEventi = 14;  // MSG_KORD_APPS.CODICE_APP 'EVENTI'

    public static void Send(IDbConnection conn, int creatorUserId, int idEvento, string oggetto, string testo,
        IReadOnlyList<int> recipients)
    {
        // With no recipients nothing is written and no sequence id is drawn.
        if (recipients.Count == 0) return;

        int idMsg = Syrilio.Common.Sequences.NextId(conn, null, "MSGN_ID_MESSAGGIO");
        conn.Execute(@"
            INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, ID_UTENTE, DATA_MESSAGGIO, ELIMINATO,
                                      RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC)
            VALUES (@idMsg, @oggetto, @testo, @creatorUserId, GETDATE(), 'N', 'N', 0, 0)",
            new { idMsg, oggetto, testo, creatorUserId });

        // Each recipient starts with every flag set to 'N'; a repeated id is inserted again.
        foreach (var uid in recipients)
            conn.Execute(@"
                INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
                VALUES (@idMsg, @uid, 'N', 'N', 'N', 'N')", new { idMsg, uid });

        int idLink = Syrilio.Common.Sequences.NextId(conn, null, "MSGN_ID_MSG_LINK");
        conn.Execute(@"
            INSERT INTO MSG_LINK (ID_LINK, ID_MESSAGIO, KORD_APP, ID_ITEM) VALUES (@idLink, @idMsg, @kord, @idEvento)",
            new { idLink, idMsg, kord = KordEventi, idEvento });
    }

    /// <summary>
    /// Caps a string at 200 characters: a 250-character input returns its first 200, and shorter
    /// ones come back unchanged.
    /// </summary>
    public static string Trunc(string s) => s.Length <= 200 ? s : s[..200];
}
