/*
 * Immutable records carry shared-access settings for companies and users: read-side records with
 * descriptions and totals, and slimmer write-side records holding only the login flags and counts
 * next to their ProfId or UserId.
 */
using System.Collections.Generic;

namespace Syrilio.Opzioni;

public sealed record AppManSharedCompany(
	int ProfId,
	string Description,
	bool Active,
	bool CanLogin,
	int SharedAccessCount,
	int AssignedUsers);

public sealed record AppManSharedUser(
	int UserId,
	int ProfId,
	string Code,
	string Description,
	bool CanLogin,
	bool LightLogin);

public sealed record AppManSharedAccessData(
	IReadOnlyList<AppManSharedCompany> Companies,
	IReadOnlyList<AppManSharedUser> Users,
	int AssignedLoginUsers,
	int AssignedLightUsers);

public sealed record AppManSharedCompanyWrite(
	int ProfId,
	bool CanLogin,
	int SharedAccessCount);

public sealed record AppManSharedUserWrite(
	int UserId,
	bool CanLogin,
	bool LightLogin);

/// <summary>
/// Write payload mirrors AppManSharedAccessData but drops descriptions, Active and the two assigned
/// totals.
/// </summary>
public sealed record AppManSharedAccessWrite(
	IReadOnlyList<AppManSharedCompanyWrite> Companies,
	IReadOnlyList<AppManSharedUserWrite> Users);
