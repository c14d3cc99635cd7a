namespace Syrilio.Personale;

/// <summary>
/// Lookup utenti.
/// </summary>
public sealed record UtenteLookup(
    int Id,
    string Cod,
    string Descr,
    string? Reparto
);
