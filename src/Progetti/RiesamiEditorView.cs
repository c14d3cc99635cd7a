/*
 * Immutable records gathered into one view: RiesameRow entries, TipoEsitoLookup id-description
 * pairs and ChecklistTemplateGroup entries, held in List instances whose contents can still
 * change.
 */
namespace Syrilio.Progetti;

public sealed record RiesameRow(
    int IdRigaRiesame,
    int NroRiga,
    string? Riferimenti,
    string? DescrDomanda,
    int? IdTipoEsito,
    string? Note)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, yet still counted in
    /// record equality and printing.
    /// </summary>
    public string? Version { get; init; }
}

public sealed record TipoEsitoLookup(int Id, string Descr);

public sealed record ChecklistTemplateGroup(
    int IdTipoCklist,
    string DescrTipoCklist,
    string? Riferimenti,
    string? DescrDomanda,
    int Sequenza);

public sealed record RiesamiEditorView(
    List<RiesameRow> Rows,
    List<TipoEsitoLookup> Esiti,
    List<ChecklistTemplateGroup> Checklists);
