/*
 * Holds the values of a personnel form as an immutable record: personal and birth data, contacts,
 * and employment fields. Dates stay as strings and most fields are nullable, so an unset value is
 * null rather than a type default.
 */
using Syrilio.Common;
namespace Syrilio.Personale;

public sealed record PersonaleForm
{
    public int? IdTipoAnagr { get; init; }
    public string? Cognome { get; init; }
    public string? Nome { get; init; }
    public string? CodiceFiscale { get; init; }
    public string? Sesso { get; init; }
    public string? StatoCivile { get; init; }
    public string? DataNascita { get; init; }
    public string? LuogoNascita { get; init; }
    public string? CodProvinciaNascita { get; init; }
    public string? CodStatoNascita { get; init; }

    public string? Indirizzo { get; init; }
    public string? Cap { get; init; }
    public string? Comune { get; init; }
    public string? CodProvincia { get; init; }
    public string? CodStato { get; init; }
    public string? Telefono { get; init; }
    public string? Cellulare { get; init; }
    public string? Email { get; init; }
    public string? EmailSecondaria { get; init; }
    public string? TelefonoAz { get; init; }
    public string? CellulareAz { get; init; }

    public int? IdUtente { get; init; }
    public string? NroMatricola { get; init; }
    public string? Stato { get; init; }
    public int? IdTipoRapporto { get; init; }
    /// <summary>
    /// PartTime is the only non-nullable field, so a form that never sets it reads false instead of
    /// null.
    /// </summary>
    public bool PartTime { get; init; }
    public string? DataAssunzione { get; init; }
    public string? DataScadenzaProva { get; init; }
    public string? DataCessazione { get; init; }
    public decimal? CostoOrario { get; init; }
    public decimal? AddebitoOrario { get; init; }
    public int? IdTitoloDiStudio { get; init; }
    public string? ExtCode { get; init; }
    public string? NoteBodyHtml { get; init; }

    public string? SnapshotHash { get; init; }

    /// <summary>
    /// Nests a second form of the same type; records compare by value, so equality of two forms
    /// also compares their Loaded forms, recursively.
    /// </summary>
    public PersonaleForm? Loaded { get; init; }
}
