/*
 * Immutable records that carry a phase's header data, its checklist rows with their outcome and
 * notes, the selectable outcomes, and the edits made to each checklist row.
 */
namespace Syrilio.Progetti;

public sealed record RegFaseChecklistRow(
    int IdRigaRiesame,
    int NroRiga,
    string? Riferimenti,
    string DescrDomanda,
    int? IdTipoEsito,
    string? DescrTipoEsito,
    string? Note);
public sealed record RegFaseEsito(int Id, string Descr);
public sealed record RegFaseEditorView(
    int IdProgetto, int IdFase,
    string? CodProgetto, string? DescrProgetto, string? DescrTipoProgetto, string? DescrResponsabile,
    string? CodFase, string? DescrTipoFase, string? DescrFase,
    string? DataInizioProgetto, string? DataInizio, string? DataFinePrev, string? DataFine,
    int PercAvanzamento,
    bool AvanzamentoManuale,
    string Riesame,
    List<RegFaseChecklistRow> Checklist,
    List<RegFaseEsito> Esiti);

/// <summary>
/// Holds only the editable fields of a checklist row, matched to a RegFaseChecklistRow by
/// IdRigaRiesame.
/// </summary>
public sealed record RegFaseChecklistInput(int IdRigaRiesame, int? IdTipoEsito, string? Note);
