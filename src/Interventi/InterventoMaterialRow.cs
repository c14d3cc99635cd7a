namespace Syrilio.Interventi;

/// <summary>
/// Riga della "Matrice di Attività" di un intervento.
/// </summary>
public sealed record InterventoMaterialRow(int Id, bool Attivo, int KordApp, int ModuleId, bool Obbligatorio,
    string? Note, bool PresaVisione, string? Modulo, string? Descrizione);
