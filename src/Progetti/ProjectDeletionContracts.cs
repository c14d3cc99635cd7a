/*
 * Declares two immutable value-equality records: one row of project values and four boolean
 * reference flags.
 */
namespace Syrilio.Progetti;

public sealed record FaseDeleteRow(
    int IdProgetto,
    bool IsDefault,
    int Perc,
    DateTime? DataFine);

public sealed record FaseReferenceFlags(
    bool Promemoria,
    bool Attivita,
    bool Costi,
    bool Ricavi);
