using System.Collections.Generic;

namespace Syrilio.Progetti
{
    // The operator's unsaved Requisiti / Attività / Costi / Ricavi rows from the
    // edit modal. They are the validator's input and are never persisted from here.
    //
    // Row identity in these lists: a positive Id is the row's persisted primary
    // key, 0 is an unsaved row. Pos is the row's 1-based position, used to label
    // unsaved rows.
    public sealed record StagedRequisitoRow(
        int Id, int Sequenza, ProgettoRequisitoForm Form);

    /// <summary>
    /// Pos is read only when Id is 0; left at its default, the row is labelled with a bare "—".
    /// </summary>
    public sealed record StagedChildRow<TForm>(
        int Id, TForm Form, int Pos = 0);

    /// <summary>
    /// AttivitaDeleted holds persisted attività ids removed in the modal; their stored ore are left
    /// out of the per-day totals. Null lists count as empty.
    /// </summary>
    public sealed record ProgettoChildrenStaged(
        List<StagedRequisitoRow> Requisiti,
        List<StagedChildRow<ProgettoAttivitaForm>> Attivita,
        List<int> AttivitaDeleted,
        List<StagedChildRow<ProgettoCostoForm>> Costi,
        List<StagedChildRow<ProgettoRicavoForm>> Ricavi);
}
