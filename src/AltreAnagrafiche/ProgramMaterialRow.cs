namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Riga della checklist materiali di un programma (MAN_PRG_MATERIALI_CHKLIST).
/// </summary>
public sealed record ProgramMaterialRow(int Id, bool Attivo, int KordApp, int ModuleId, bool Obbligatorio,
    string? Note, string? Modulo, string? Descrizione);
