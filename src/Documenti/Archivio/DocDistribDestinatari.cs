/*
 * Groups two mutable lists of recipients, one of DocDistribInterno and one of DocDistribEsterno.
 */
using System.Collections.Generic;

namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribDestinatari(
    List<DocDistribInterno> Interni,
    List<DocDistribEsterno> Esterni);
