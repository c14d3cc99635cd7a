namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Registered by the start for the "Duplica record" of the other registries; no controller calls it
/// yet, so it holds no members (the seed rules stand in <see cref="AltreAnagraficheDuplica"/>).
/// </summary>
public sealed class AltraAnagraficaDuplicaService
{
}
