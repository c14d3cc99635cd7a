/*
 * Immutable records describe a printable registry document: the data holds sections, each section
 * holds blocks, and each block holds fields plus an optional image and layout flags.
 */
namespace Syrilio.Printing;

/// <summary>
/// When omitted, Image defaults to null and all three layout flags default to false.
/// </summary>
public sealed record RegistryPrintBlock(
    string Title,
    IReadOnlyList<RegistryPrintField> Fields,
    byte[]? Image = null,
    bool FullWidthImage = false,
    bool PageBreakBefore = false,
    bool Compact = false);

public sealed record RegistryPrintSection(string Key, string Title, IReadOnlyList<RegistryPrintBlock> Blocks, IReadOnlyList<Syrilio.Riferimenti.RefCategory>? ReferenceCategories = null);

public sealed record RegistryPrintData(
    string Title, string? Subtitle, string? CompanyName,
    byte[]? Logo,
    IReadOnlyList<RegistryPrintSection> Sections);
