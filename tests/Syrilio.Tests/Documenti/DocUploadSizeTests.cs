/*
 * Checks the upload size limit: a configured value above the request ceiling is lowered to it, and
 * any file over the limit is refused.
 */
using Syrilio.Common;
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocUploadSizeTests
{
    [Fact]
    public void A_configured_limit_is_clamped_to_the_request_ceiling_and_an_oversize_file_is_refused()
    {
        // 2 GiB is clamped to the 512 MiB ceiling.
        Assert.Equal(512L * 1024 * 1024, DocUploadSize.Effective(2L * 1024 * 1024 * 1024));
        // A file exactly at the limit passes, and one byte over fails even next to a small file.
        DocUploadSize.Ensure(1024, new[] { ("a.pdf", 1024L) });
        Assert.ThrowsAny<ApiException>(() => DocUploadSize.Ensure(1024, new[] { ("a.pdf", 10L), ("b.pdf", 1025L) }));
    }
}
