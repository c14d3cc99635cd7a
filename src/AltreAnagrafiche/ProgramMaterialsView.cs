namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Vista materiali del programma: una riga per materiale.
/// </summary>
public sealed record ProgramMaterialsView(
    IReadOnlyList<ProgramMaterialRow> Rows,
    bool SoloAttivi,
    bool AccettazioneCumulativa);
