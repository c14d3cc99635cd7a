namespace Syrilio.Progetti;

/// <summary>Written for ProgettiLookups and RegProgettiLookups: one employee of the lookup list.</summary>
public sealed record DipendenteInterfLookup(int Id, string Descr);
