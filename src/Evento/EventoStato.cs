using System.Data;
using Dapper;

namespace Syrilio.Evento;

// Stati EVA_TESTATA_EVENTO: 1 Nuovo, 2 Attribuito, 3 Risposto, 4 Validato,
// 5 In corso, 6 Rifiutato, 7 Chiuso0, 8 ChiusoD0, 9 Chiuso (terminale).
// Il passaggio a 9 imposta gravità finale, data chiusura e chiusore.
public static class EventoStato
{
    public const int Chiuso = 9;

    /// <summary>
    /// Returns 1 when this call closes the event, 0 when missing or already closed; a repeat close
    /// keeps the first severity, date and closer.
    /// </summary>
    public static int Chiudi(IDbConnection conn, IDbTransaction tx, int idEvento, int gravita, int userId)
        => conn.Execute(@"
            UPDATE EVA_TESTATA_EVENTO
               SET ID_STATO_EVENTO = 9, ID_GRAVITA = @gravita, DATA_CHIUSURA = CAST(GETDATE() AS date), ID_UTENTE_CHIUS = @userId
             WHERE ID_EVENTO = @idEvento AND ID_STATO_EVENTO <> 9", new { idEvento, gravita, userId }, tx);
}
