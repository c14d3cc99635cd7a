namespace Syrilio.Opzioni;
/// <summary>
/// Restituisce la password appena impostata affinché AppMan possa aggiornare il proprio store locale.
/// </summary>
public sealed record AppManPasswordResetResult(
    string UserCode,
    string Password);

/// <summary>
/// Descrive l'utente database ricreato quando il login Windows era già associato ad un altro utente.
/// </summary>
public sealed record AppManDatabaseUserResetResult(
    string UserCode,
    string CreatedPassword);

/// <summary>
/// Descrive la rinomina coordinata del login AppMan e dell'utenza database dello stesso utente.
/// </summary>
public sealed record AppManRenamedLogin(
    string UserCode,
    string Password);
