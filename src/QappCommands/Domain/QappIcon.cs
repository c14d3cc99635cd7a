using Syrilio.Common;

namespace Syrilio.QappCommands.Domain;

/// <summary>QApp icon blobs: the content type is taken from the icon bytes.</summary>
public static class QappIcon
{
    public static string ContentTypeOf(byte[] data) => ImageUtil.Sniff(data);
}
