/*
 * Template web-link row carrying class data and info content.
 */
namespace Syrilio.Evento;

public sealed record ModelloWebLinkRow(
    int Id,
    string? Descr,
    int IdClasse,
    string? DescrClasse,
    string? InfoContent);
