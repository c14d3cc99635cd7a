/*
 * Immutable records with value equality that carry a source fase's fields and its interf rows,
 * with their sequence, notes and planned hours.
 */
namespace Syrilio.Progetti;

public sealed record FaseDupSourceFase(int IdFase, int? IdFasePadre, int Sequenza, int? IdTipoFase, int? IdResponsabile,
    string VisualizzaGantt, string Sospesa, string Riesame, string DescrFase, decimal OreLavoroPrev,
    decimal CostoOrario, decimal AltriCosti, string Notifica, string AvanzamentoManuale, decimal RicaviPrevisti);

public sealed record FaseDupSourceInterfFase(int IdFase, int IdInterf, int? Sequenza, string? Note,
    decimal? OrePreviste);
