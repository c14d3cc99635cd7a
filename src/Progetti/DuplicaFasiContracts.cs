/*
 * Immutable records that carry phase rows and two kinds of rows attached to a phase; the attached
 * records refer back to their phase through IdFase.
 */
namespace Syrilio.Progetti;

/// <summary>
/// DataFine defaults to null, so a phase built with an IdTipoFase and no end date reports StatoFase
/// "O".
/// </summary>
public sealed record DupSourceFase(
    int IdFase,
    int? IdFasePadre,
    int? IdTipoFase,
    int? IdResponsabile,
    string? VisualizzaGantt,
    int? Sequenza,
    string? Riesame,
    string? DescrFase,
    decimal? OreLavoroPrev,
    decimal? CostoOrario,
    decimal? AltriCosti,
    string? CodFase,
    int? Livello,
    string? Notifica,
    string? AvanzamentoManuale,
    DateTime? DataFine = null)
{
    /// <summary>"O" for an open phase (a typed phase with no DATA_FINE), "C" otherwise.</summary>
    public string StatoFase => IdTipoFase is not null && DataFine is null ? "O" : "C";
}

/// <summary>
/// IdFase and IdInterf are required here, unlike most other fields.
/// </summary>
public sealed record DupSourceInterfFase(
    int IdFase,
    int IdInterf,
    int? Sequenza,
    string? Note,
    decimal? OrePreviste);

/// <summary>
/// Each row belongs to the phase whose IdFase it holds.
/// </summary>
public sealed record DupSourceRiesame(
    int IdRigaRiesame,
    int IdFase,
    int? NroRiga,
    string? Riferimenti,
    string? DescrDomanda);
