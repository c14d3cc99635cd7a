namespace Syrilio.Documenti.Archivio;

/// <summary>
/// Una riga di ruolo in input.
/// </summary>
public sealed record DocRuoloInput(
    int IdUtente,
    bool L,
    bool R,
    bool V,
    bool A,
    bool D,
    bool M,
    bool Rev,
    bool Ins,
    bool Propaga = false);

/// <summary>
/// All rows submitted in one update; any row omitting Propaga gets false.
/// </summary>
public sealed record DocRuoliUpdateInput(
    List<DocRuoloInput> Righe);
