/*
 * Holds a fase's editable values as an immutable record that the edit rules compare field by field
 * with prior values and rewrite through with-expressions.
 */
namespace Syrilio.Progetti;

public sealed record FaseEditForm(
    string? DescrFase,
    int? IdResponsabile,
    DateTime? DataInizioPrev,
    DateTime? DataFinePrev,
    DateTime? DataInizio,
    DateTime? DataFine,
    int PercAvanzamento,
    bool AvanzamentoManuale,
    bool Notifica,
    bool VisualizzaGantt,
    bool Sospesa,
    decimal OreLavoroPrev,
    decimal CostoOrario,
    decimal AltriCosti,
    decimal RicaviPrevisti,
    int? IdTipoFase = null);
