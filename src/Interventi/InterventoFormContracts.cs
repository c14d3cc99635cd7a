/*
 * Declares immutable positional records for supplier, cost-type and article choices, a result
 * pairing a supplier list with a total count, and a mutable form class whose dates and times are
 * all held as strings.
 */
namespace Syrilio.Interventi;

public sealed record InterventoFornitoreOption(int Id, string Codice, string Descr, string Comune, string Tipo);

/// <summary>
/// TotalCount is stored separately from Items, so nothing here keeps it equal to Items.Count.
/// </summary>
public sealed record InterventoFornitoriResult(List<InterventoFornitoreOption> Items, int TotalCount);

public sealed record InterventoCostoTipo(int Id, string Descr, bool Articolo, decimal CostoUnitario, string CodUm);

public sealed record InterventoArticoloOption(int Id, string Descr, string Codice, string CodUm, decimal Prezzo);

public sealed class InterventoForm
{
    public int CespiteId { get; set; }
    public int? ProgrammaId { get; set; }
    public int? SourceInterventoId { get; set; }
    public int TipoOperazioneId { get; set; }
    /// <summary>
    /// Data is non-nullable but has no initializer, so a new form holds null here until it is
    /// assigned.
    /// </summary>
    public string Data { get; set; }
    public string? OraRichiesta { get; set; }
    public string? DataPrevista { get; set; }
    public string? DataFinePrevista { get; set; }
    public string? DataInizioEffettivo { get; set; }
    public string? DataEsecuzione { get; set; }
    public string? OraEsecuzione { get; set; }
    public int? EsecutoreId { get; set; }
    public int? ResponsabileId { get; set; }
    public int? FornitoreId { get; set; }
    public int? RichiedenteId { get; set; }
    public int? AttuazioneId { get; set; }
    public string? Titolo { get; set; }
    public string? DescrizioneHtml { get; set; }
    /// <summary>
    /// CostoFisso defaults to 0, while the hour fields beside it stay null when unset.
    /// </summary>
    public decimal CostoFisso { get; set; }
    public decimal? OrePreviste { get; set; }
    public decimal? OreEffettive { get; set; }
    public string? OraInizio { get; set; }
    public string? OraFine { get; set; }
    public string? SnapshotHash { get; set; }
    /// <summary>
    /// Loaded holds another InterventoForm, so one form can carry a second instance of the same
    /// type.
    /// </summary>
    public InterventoForm? Loaded { get; set; }
    public IReadOnlyList<InterventoChecklistRow>? Checklist { get; set; }
}
