/*
 * Print request: optional format and items pairing ids with QR images.
 */
using System.Collections.Generic;

namespace Syrilio.Evento;

public sealed record QrPrintItemInput(int Id, string? QrPng);

public sealed record QrPrintRequest(string? Format, List<QrPrintItemInput>? Items);
