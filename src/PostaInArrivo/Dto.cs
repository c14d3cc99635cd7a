using System.Collections.Generic;

namespace Syrilio.PostaInArrivo
{
    /// <summary>Dimensione massima ed estensioni ammesse per un allegato.</summary>
    public sealed record PostaLimits(long MaxBytes, IReadOnlyCollection<string> AllowedExtensions);

    /// <summary>Una parte di un messaggio con tutto ciò che serve alla scelta.</summary>
    public sealed record PostaPart(
        int Indice, string Tipo, string Nome, string Descrizione,
        long Bytes, bool Selezionata, bool Selezionabile,
        string ArchiviataIn, string Blocco);

    /// <summary>
    /// Result of archiving one attachment; as a positional record, two instances are equal only
    /// when all three strings match.
    /// </summary>
    public sealed record PostaArchived(string Tipo, string Allegato, string Dove);
}
