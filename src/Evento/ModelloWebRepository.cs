/*
 * Result rows for template web links and QR prints, plus an input pairing a template ID with its
 * QrPng text.
 */
namespace Syrilio.Evento;

public sealed record ModelloWebLinkRow(
    int Id,
    string Descr,
    int IdClasse,
    string? DescrClasse,
    string InfoContent);

public sealed record ModelloQrItem(
    int Id,
    string Descr,
    int IdClasse,
    string? DescrClasse,
    string Link,
    bool Anonymous);

public sealed record QrPrintItemInput(int Id, string QrPng);
