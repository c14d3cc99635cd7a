/*
 * Tests the municipality search of LocalitaController over LocalitaRepository. It is refused with
 * 401 for anonymous callers. For signed-in ones, the test checks the LIKE pattern, country and row
 * limit bound to the query.
 */
using Syrilio.Localita;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Localita;

public class LocalitaTests
{
    [Fact]
    public void Places_are_for_a_signed_in_user() =>
        Outcome("401", () => new LocalitaController(new LocalitaRepository(new FakeDb()), Nobody()).Comuni("Mil", null, null));

    /// <summary>
    /// Example: " Mil " is trimmed to "%Mil%". The LIKE specials %, _, [ and \ are escaped with a
    /// backslash. " IT " is trimmed, and an empty country becomes null. A top of 20000 is capped at
    /// 10000, while 0 or null falls back to 50.
    /// </summary>
    [Theory]
    [InlineData(" Mil ", null, null, "%Mil%", null, 50)]
    [InlineData(@"5%_[\", " IT ", 20000, @"%5\%\_\[\\%", "IT", 10000)]  // LIKE wildcards taken literally, top capped
    [InlineData("", "", 0, "%%", null, 50)]
    public void Municipalities_search(string q, string? stato, int? top, string pattern, string? boundStato, int boundTop)
    {
        var db = Db([new Dictionary<string, object?> { ["ID_COMUNE"] = 1, ["DESCR_COMUNE"] = "Milano", ["CAP"] = "20100" }]);
        var found = new LocalitaController(new LocalitaRepository(db), As([])).Comuni(q, stato, top);
        Assert.Equal((1, "Milano", "20100"), (found[0].Id, found[0].Descr, found[0].Cap));
        Assert.Equal((pattern, boundStato, boundTop), ((string)db.Log[0].Args["pattern"]!, (string?)db.Log[0].Args["stato"], (int)db.Log[0].Args["top"]!));
    }
}
