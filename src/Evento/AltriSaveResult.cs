namespace Syrilio.Evento;

/// <summary>
/// Ritorno del salvataggio della configurazione "Notifica gli altri":
/// flag di notifica e versioni prima e dopo il salvataggio.
/// </summary>
public sealed record AltriSaveResult(
    string NotifyOthers,
    string VersionBefore,
    string VersionAfter,
    string? RecipientsVersion = null);
