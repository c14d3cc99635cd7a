namespace Syrilio.Personale;

/// <summary>
/// Read-model del personale.
/// </summary>
public sealed record PersonaleLookup(
    int Id,
    string Descr
);
