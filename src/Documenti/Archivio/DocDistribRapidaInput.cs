/*
 * Pairs IncludiSottocartelle with IdDipendenti; record equality compares that list by reference,
 * not by contents.
 */
using System.Collections.Generic;

namespace Syrilio.Documenti.Archivio;

public sealed record DocDistribRapidaInput(
    bool IncludiSottocartelle,
    List<int> IdDipendenti);
