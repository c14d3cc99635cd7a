namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Registered by the start for the maintenance data of the other registries; no controller calls it
/// yet, so it holds no members.
/// </summary>
public sealed class AltreAnagraficheMaintenanceRepository
{
}
