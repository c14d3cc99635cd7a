namespace Syrilio.Evento;

/// <summary>
/// Destinatario (riga) per la configurazione "Notifica gli altri".
/// </summary>
public sealed record NotificaAltroRecipient(
    int Id,
    string Type,
    int RecValue,
    string Rvalue,
    string Email);

/// <summary>
/// Stato persistito della configurazione "Notifica gli altri".
/// </summary>
public sealed record NotificaAltriSaved(
    string NotifyOthers,
    string Version);
