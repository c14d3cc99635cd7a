namespace Syrilio.QappCommands;

/// <summary>
/// What a Qapp workflow produced, and what the client should do about it.
/// </summary>
public sealed record QappRunOutcome(
    bool Stopped,
    string? Message,
    string? ErrorMessage,
    QappPopup? Popup,
    string? BrowserUrl,
    string? DownloadUrl,
    bool Refresh);
