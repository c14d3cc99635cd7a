using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>
/// One definition row of the «Gestione anagrafiche» form: a field of the selected type.
///
/// ReferenceTypeName only matters for a reference field, which names the sub-type it refers to.
/// </summary>
public sealed record CustomDataDefinition(int Id, string Name, int? Type, string? Value, string? ReferenceTypeName = null);
