/*
 * An inline image's content id, media type and subtype, and raw bytes.
 */
using MimeKit;

namespace Syrilio.Email;
public sealed record InlineImage(string ContentId, string MediaType, string MediaSubtype, byte[] Bytes);
