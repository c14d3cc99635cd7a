/*
 * Checks that EstrattiController.Scope turns per-category privileges into an archive flag, the
 * categories whose extracts are listed and those that may be written, and that an empty privilege
 * dictionary gives no archive access.
 */
using Syrilio.Documenti.Estratti;
using Xunit;
using P = Syrilio.Privilegi.Privilegi;

namespace Syrilio.Tests.Documenti;

public class EstrattiScopeTests
{
    [Fact]
    public void My_extracts_cover_the_categories_the_user_executes_and_update_only_marks_visible_ones_writable()
    {
        // Category 12 belongs to ScopeKords and is still absent from the listed origins; 7 has
        // update without execute, so it ends up in neither list.
        var privs = new Dictionary<int, P>
        {
            [12] = new(true, false, false, false, false),
            [5] = new(true, false, true, false, false),   // Clifor: visible and writable
            [7] = new(false, false, true, false, false),  // Personale: update without execute
        };
        var (archivio, origini, writable) = EstrattiController.Scope(privs);

        Assert.True(archivio);
        Assert.Equal([5], origini);
        Assert.Equal([5], writable);
        Assert.Contains(12, EstrattiController.ScopeKords);
        Assert.False(EstrattiController.Scope(new Dictionary<int, P>()).includeArchivio);
    }
}
