namespace Syrilio.Messaggi;

/// <summary>
/// New messages and discussion activity not yet notified to the user (MSG_DESTINATARI.NOTIFICATO
/// = 'N'), filtered and capped by the user's options; DisplaySeconds is how long a discussion
/// notice stays on screen.
/// </summary>
public sealed record MessaggiNotificationFeed(
    IReadOnlyList<MessaggioRow> Messaggi,
    IReadOnlyList<MessaggioRow> Discussioni,
    int DisplaySeconds);

/// <summary>The messages whose notification the user has seen.</summary>
public sealed record MessaggiNotificationAckRequest(IReadOnlyList<int> IdMessaggi);
