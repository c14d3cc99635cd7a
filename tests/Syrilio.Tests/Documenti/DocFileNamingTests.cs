/*
 * Checks how a file name gets the extension of its content.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocFileNamingTests
{
    [Fact]
    public void EnsureExtension_replaces_a_known_content_suffix_and_appends_to_any_other()
    {
        // ".doc" is a known suffix and is replaced.
        Assert.Equal("Verbale.pdf", DocFileNaming.EnsureExtension("Verbale.doc", "pdf"));
        // ".v2" is not known, so ".pdf" is appended; a leading dot on the argument is accepted.
        Assert.Equal("Verbale.v2.pdf", DocFileNaming.EnsureExtension("Verbale.v2", ".pdf"));
        // A matching extension in another case is kept as written.
        Assert.Equal("Report.PDF", DocFileNaming.EnsureExtension("Report.PDF", "pdf"));
        // A null extension leaves the name unchanged.
        Assert.Equal("Polveri fini", DocFileNaming.EnsureExtension("Polveri fini", null));
    }
}
