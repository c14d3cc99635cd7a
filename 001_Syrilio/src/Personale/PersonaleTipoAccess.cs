namespace Syrilio.Personale;

/// <summary>
/// Caller context handed to LoadTipoFlags when checking the chosen tipo.
/// </summary>
public sealed record PersonaleTipoAccess(int IdUtente, bool Pers1);
