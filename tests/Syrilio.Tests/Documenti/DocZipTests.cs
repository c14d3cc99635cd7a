/*
 * Checks that a blob zipped with its file id and extension unzips to the same bytes, and that a
 * blob that is not a zip comes back unchanged.
 */
using System.Text;
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocZipTests
{
    [Fact]
    public void Stored_content_round_trips_and_a_plain_blob_is_served_unchanged()
    {
        var content = Encoding.UTF8.GetBytes("contenuto del documento");
        Assert.Equal(content, DocZip.Unzip(DocZip.Zip(content, 42, ".docx")));
        var plain = Encoding.UTF8.GetBytes("non e' uno zip");
        Assert.Equal(plain, DocZip.Unzip(plain));
    }
}
