/*
 * Immutable record pairing an attachment file name with Base64-encoded content.
 */
namespace Syrilio.Messaggi;

public sealed record MessaggioAllegatoRequest(string NomeFile, string ContenutoBase64);
