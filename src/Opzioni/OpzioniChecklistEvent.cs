/*
 * Immutable records for event checklists: EventChecklistLookups bundles checklist models, which
 * carry class, scope and type descriptions, with plain id-description reference pairs.
 */
namespace Syrilio.Opzioni;

public sealed record EventChecklistModel(
	int Id,
	int ClassId,
	string ClassDescription,
	string Description,
	string ScopeDescription,
	string TypeDescription);

public sealed record EventChecklistReference(
	int Id,
	string Description);

public sealed record EventChecklistLookups(
	IReadOnlyList<EventChecklistModel> Models,
	IReadOnlyList<EventChecklistReference> References);
