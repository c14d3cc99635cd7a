/*
 * Immutable result that always carries a Status; bytes, extension and description are optional and
 * default to null.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocCopySource(
    DocCopySourceStatus Status,
    byte[]? Bytes = null,
    string? ExtWithDot = null,
    string? DescrDocumento = null);
