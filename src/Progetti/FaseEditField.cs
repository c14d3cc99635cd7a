/*
 * Names the editable fields of a fase record, one member each, with implicit values from zero in
 * declaration order.
 */
#nullable enable

namespace Syrilio.Progetti;

public enum FaseEditField
{
    DescrFase, IdResponsabile, DataInizioPrev, DataFinePrev, DataInizio, DataFine,
    PercAvanzamento, AvanzamentoManuale, Notifica, VisualizzaGantt, Sospesa,
    OreLavoroPrev, CostoOrario, AltriCosti, RicaviPrevisti, IdTipoFase,
}
