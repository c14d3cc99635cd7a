using Syrilio.Localita;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Localita;

public class LocalitaTests
{
    [Fact]
    public void Places_are_for_a_signed_in_user()
    {
        Outcome("401", () => new LocalitaController(new LocalitaRepository(new FakeDb()), Nobody()).Comuni("Mil", null, null));
        Outcome("sql", () => new LocalitaController(new LocalitaRepository(new FakeDb()), As([])).Comuni("Mil", null, null));
    }
}
