/*
 * Declares the event status codes and the outcome of the check run before an event is closed.
 */
namespace Syrilio.Evento.Workflow;

/// <summary>
/// <c>IDEVENTO_STATUS_TAB</c> nei suoi quattro valori stabili.
/// </summary>
public enum EventStatus
{
    /// <summary>
    /// The values are explicit and not contiguous: Attuato is 8. Don't derive a status by adding
    /// one or by assuming the range 1 to 4.
    /// </summary>
    Immesso = 1,
    InAnalisi = 2,
    InAttuazione = 3,
    Attuato = 8,
}

/// <summary>
/// Esito del controllo che precede la chiusura di un evento.
/// </summary>
public enum CloseGate
{
    /// <summary>Nessuna condizione aperta: si prosegue senza carte né messaggi.</summary>
    Allow = 0,
    /// <summary>Resta una condizione aperta: si chiede la conferma prima di
    /// proseguire.</summary>
    Confirm = 1,
    /// <summary>La chiusura è bloccata.</summary>
    Block = 2,
}
