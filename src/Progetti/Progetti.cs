/*
 * Immutable row records for a project's phase tree, phase types and checklist templates.
 */
namespace Syrilio.Progetti;

/// <summary>
/// The reconcile plan keys rows by IdFase and deletes those with higher Livello first.
/// </summary>
public sealed record FaseTreeRow(int IdFase, int? IdFasePadre, int Sequenza, int Livello, string CodFase, bool IsDefault);

public sealed record TipoFaseRow(int Id, string Descr, bool Notifica, bool Attivo, int IdTipoCklist);

public sealed record ChecklistTemplateRow(string RifNorma, string DescrDomanda);
