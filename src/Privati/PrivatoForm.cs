using Syrilio.Common;

namespace Syrilio.Privati;

/// <summary>
/// Form model for editing a person. Cognome is declared non-nullable and every other
/// field may be null. Loaded is itself a PrivatoForm, so it can nest.
/// </summary>
public sealed record PrivatoForm
{
    public int? IdTipoAnagr { get; init; }
    public string? Codice { get; init; }
    public string Cognome { get; init; }
    public string? Nome { get; init; }
    public string? Indirizzo { get; init; }
    public string? Cap { get; init; }
    public string? Comune { get; init; }
    public string? CodProvincia { get; init; }
    public string? Telefono { get; init; }
    public string? Cellulare { get; init; }
    public string? Email { get; init; }
    /// <summary>
    /// Kept as a string rather than a date, so its format is whatever the caller supplies.
    /// </summary>
    public string? DataNascita { get; init; }
    public string? LuogoNascita { get; init; }
    public string? Stato { get; init; }
    public string? Sesso { get; init; }
    public string? StatoCivile { get; init; }
    public string? CodiceFiscale { get; init; }
    public string? CodStato { get; init; }
    public int? IdTitoloDiStudio { get; init; }
    public string? NoteBodyHtml { get; init; }
    public string? SnapshotHash { get; init; }
    public PrivatoForm? Loaded { get; init; }
}
