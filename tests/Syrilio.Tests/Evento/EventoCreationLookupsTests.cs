/*
 * Checks that EffectiveClasse returns the class id when the predicate says it is not hidden, and
 * null when it is hidden or absent.
 */
using Xunit;
using Syrilio.Evento;

namespace Syrilio.Tests.Evento;

public class EventoCreationLookupsTests
{
    [Fact]
    public void EffectiveClasse_keeps_a_visible_class_and_drops_a_hidden_or_missing_one()
    {
        Assert.Equal(3, EventoCreationLookupsRepository.EffectiveClasse(3, id => id == 7));
        Assert.Null(EventoCreationLookupsRepository.EffectiveClasse(7, id => id == 7));
        Assert.Null(EventoCreationLookupsRepository.EffectiveClasse(null, _ => false));
    }
}
