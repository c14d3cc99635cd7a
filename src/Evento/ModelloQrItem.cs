/*
 * Template QR entry with its class and optional link.
 */
namespace Syrilio.Evento;

public sealed record ModelloQrItem(
    int Id,
    string? Descr,
    int IdClasse,
    string? DescrClasse,
    string? Link);
