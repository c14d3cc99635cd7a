namespace Syrilio.Opzioni;
/// <summary>
/// Encapsula il formato atteso dalla richiesta API-POS-3.
/// </summary>
public sealed record AppManNewPersonnelUsersWrite(
    IReadOnlyList<AppManNewPersonnelUserWrite> Users);

/// <summary>
/// Encapsula il formato atteso dalla richiesta API-POS-4.
/// </summary>
public sealed record AppManExistingPersonnelUsersWrite(
    IReadOnlyList<AppManExistingPersonnelUserWrite> Users);

/// <summary>
/// Conserva il credenziale appena creato per inscriverlo anche tramite password-request.
/// </summary>
public sealed record AppManCreatedCredential(
    int UserId,
    int EmployeeId,
    string LoginName,
    string Password,
    string CompletionNote);
