/*
 * Message box views: received, sent, and open or closed discussions.
 */
namespace Syrilio.Messaggi;

public enum MessaggiBox
{
    Ricevuti,
    Inviati,
    DiscussioniAperte,
    DiscussioniChiuse,
}
