namespace Syrilio.Printing;

/// <summary>
/// Wide marks a field as wide in the printout and defaults to false.
/// </summary>
public sealed record RegistryPrintField(string Label, string Value, bool Wide = false);
