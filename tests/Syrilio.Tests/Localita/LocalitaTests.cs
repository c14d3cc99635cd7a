using Syrilio.Localita;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Localita;

public class LocalitaTests
{
    [Fact]
    public void Places_are_for_a_signed_in_user()
    {
        Unauthorized(() => new LocalitaController(new LocalitaRepository(new NoDb()), Nobody()).Comuni("Mil", null, null));
        ReachesSql(() => new LocalitaController(new LocalitaRepository(new NoDb()), As([])).Comuni("Mil", null, null));
    }
}
