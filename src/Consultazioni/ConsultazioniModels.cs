/*
 * Records holding id-keyed lookup entries, compared by value.
 */
namespace Syrilio.Consultazioni;

public sealed record TipoRiferimento(int Id, string Nome);

/// <summary>
/// Omitted optional arguments default to null.
/// </summary>
public sealed record ConsultazioneLookup(
    int Id,
    string Descr,
    int? ParentId = null,
    string? Group = null,
    bool? Active = null);
