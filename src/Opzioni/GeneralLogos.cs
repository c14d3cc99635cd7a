/*
 * Immutable record holding three logo strings: print logo, its extension, display logo.
 */
namespace Syrilio.Opzioni;

public sealed record GeneralLogos(
    string PrintLogo,
    string PrintLogoExtension,
    string DisplayLogo
);
