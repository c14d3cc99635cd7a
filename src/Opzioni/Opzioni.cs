/*
 * Immutable records for option settings: the Write records carry only lists of integer ids, while
 * read records such as section permissions add descriptions, departments and a Selected flag.
 */
namespace Syrilio.Opzioni;

public sealed record OpzioniReferenceSelectionWrite(
	IReadOnlyList<int> OriginIds,
	IReadOnlyList<int> DestinationIds);

public sealed record OpzioniReferenceRevision(bool Enabled);

public sealed record OpzioniCustomDataTypes(
	bool Locked,
	IReadOnlyList<OpzioniReferenceSelection> Types);

public sealed record OpzioniCustomDataTypesWrite(IReadOnlyList<int> TypeIds);

public sealed record OpzioniSectionPermission(
	int Id,
	string Description,
	string Department,
	bool Selected);

public sealed record OpzioniSectionPermissionsWrite(IReadOnlyList<int> UserIds);
