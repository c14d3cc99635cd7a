/*
 * Holds one downloaded inbox message with its UID, key, arrival time and raw bytes.
 */
namespace Syrilio.PostaInArrivo;

internal sealed record PostaMessaggio(
    uint Uid, MimeKit.MimeMessage Message, string Chiave, DateTime Ricevuta, byte[] Eml);
