using Syrilio.Istruzioni;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Istruzioni;

public class IstruzioniTests
{
    [Theory]
    [InlineData("IUD", "403")]
    [InlineData("E", "sql")]
    public void Instructions_need_the_events_execute_grant(string grants, string outcome) =>
        Outcome(outcome, () => new IstruzioniController(new IstruzioniRepository(new NoDb(), null!), As(14, grants)).Get(9));
}
