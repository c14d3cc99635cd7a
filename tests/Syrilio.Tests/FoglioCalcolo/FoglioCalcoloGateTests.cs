using Syrilio.FoglioCalcolo;
using Xunit;

namespace Syrilio.Tests.FoglioCalcolo;

public class FoglioCalcoloGateTests
{
    // Codes of the modules with a spreadsheet (PrivilegiRepository's Kord_App values) pass; others do not.
    [Theory]
    [InlineData(5, true)]   // Clifor
    [InlineData(7, true)]   // Personale
    [InlineData(22, true)]  // Ente (altre anagrafiche)
    [InlineData(23, true)]  // Intervento
    [InlineData(38, true)]  // Progetti
    [InlineData(12, false)] // Documenti
    [InlineData(0, false)]
    public void IsSupported_lists_the_spreadsheet_modules(int kordApp, bool expected) =>
        Assert.Equal(expected, FoglioCalcoloGate.IsSupported(kordApp));
}
