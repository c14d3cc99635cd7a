/*
 * Tests RequireAziendali: changes to shared favourites are refused unless canManage is set, while
 * personal changes never are.
 */
using Syrilio.Common;
using Syrilio.Preferiti;
using Xunit;

namespace Syrilio.Tests.Messaggi;

public class PreferitiTests
{
    [Theory]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void Shared_favourites_change_only_with_the_right(bool canManage, bool sharedChanges, bool refused)
    {
        // The shared change set holds [4] in its third list; the no-change set has three empty
        // lists.
        var shared = sharedChanges ? new PreferitiChanges(null, null, [4]) : new PreferitiChanges([], [], []);
        var body = new PreferitiGestione(new PreferitiChanges(null, null, [1]), shared);
        var e = Record.Exception(() => PreferitiRepository.RequireAziendali(body, canManage));
        Assert.Equal(refused, e is ApiException);
    }
}
