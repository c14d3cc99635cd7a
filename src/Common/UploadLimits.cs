/*
 * Upload size caps in bytes for each kind of request; for example DocumentRequestBytes is 512 ×
 * 1024 × 1024 = 536,870,912.
 */
namespace Syrilio.Common;

public static class UploadLimits
{
    public const long DocumentRequestBytes = 512L * 1024 * 1024;
    public const long DocumentFileBytes = 50L * 1024 * 1024;
    public const long RevisioneWorkflowRequestBytes = 100L * 1024 * 1024;
    public const long MessaggioRequestBytes = 50L * 1024 * 1024;
    public const long FotoRequestBytes = 16L * 1024 * 1024;
    public const long PublicDocumentRequestBytes = 64L * 1024 * 1024;
}
