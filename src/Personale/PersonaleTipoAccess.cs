namespace Syrilio.Personale;

/// <summary>
/// Caller context handed to LoadTipoFlags when checking the chosen tipo.
/// </summary>
public sealed record PersonaleTipoAccess(int IdUtente, bool Pers1, bool Pers2 = false)
{
    /// <summary>Changing an employee's tipo needs Pers1 or Pers2 on Personale.</summary>
    public static bool CanChange(bool pers1, bool pers2) => pers1 || pers2;
}
