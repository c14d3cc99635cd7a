namespace Syrilio.Clifor;

/// <summary>
/// Forma del form dell'anagrafica clienti/fornitori. Record immutabile: la copia di
/// lavoro si ottiene con <c>with</c>.
/// </summary>
public sealed record CliforForm(
    int? IdTipo,
    string? Stato,
    string? CodConto,
    string? RagioneSociale,
    string? TipoPersona,
    string? CodiceFiscale,
    string? PartitaIva,
    string? Contatto,
    string? Indirizzo,
    string? Cap,
    string? Comune,
    string? Provincia,
    string? CodStato,
    string? Telefono,
    string? Cellulare,
    string? Fax,
    string? Email,
    string? Internet,
    string? NoteBodyHtml,
    string? SnapshotHash)
{
    /// <summary>
    /// Form come caricato all'apertura.
    /// </summary>
    public CliforForm? Loaded { get; init; }
}
