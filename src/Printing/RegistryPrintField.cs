namespace Syrilio.Printing;

/// <summary>
/// Wide marks a field as wide in the printout and defaults to false; NewRow starts the field on a
/// new row of the block.
/// </summary>
public sealed record RegistryPrintField(string Label, string Value, bool Wide = false, bool NewRow = false);
