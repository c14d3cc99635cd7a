/*
 * Holds one phase's planning, progress and cost data as an immutable record, and converts it into
 * the input type used for editing. Callers can check IsNew before choosing how to handle the
 * phase.
 */
using System;

namespace Syrilio.Progetti;

/// <summary>
/// Record immutabile che rappresenta la struttura dati della Fase.
/// Include metodi helper standard (IsNew, ToEditInput).
/// </summary>
public sealed record FasiBatchFase(
    int Id,
    int? IdFasePadre,
    int? IdTipoFase,
    int Sequenza,
    string DescrFase,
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
    decimal? RicaviPrevisti)
{
    /// <summary>
    /// Only a negative Id counts as new, so -1 gives true while 0 gives false.
    /// </summary>
    public bool IsNew => Id < 0;

    /// <summary>
    /// Fields are passed by name, so column order cannot mix them up. Id, IdFasePadre and Sequenza
    /// are left out, so the edit input carries no identity, parent link or ordering.
    /// </summary>
    public FaseEditInput ToEditInput() => new(
        DescrFase: DescrFase,
        IdResponsabile: IdResponsabile,
        DataInizioPrev: DataInizioPrev,
        DataFinePrev: DataFinePrev,
        DataInizio: DataInizio,
        DataFine: DataFine,
        PercAvanzamento: PercAvanzamento,
        AvanzamentoManuale: AvanzamentoManuale,
        Notifica: Notifica,
        VisualizzaGantt: VisualizzaGantt,
        Sospesa: Sospesa,
        OreLavoroPrev: OreLavoroPrev,
        CostoOrario: CostoOrario,
        AltriCosti: AltriCosti,
        RicaviPrevisti: RicaviPrevisti,
        IdTipoFase: IdTipoFase);
}
