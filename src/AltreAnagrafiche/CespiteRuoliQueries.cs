/*
 * Two sealed positional records carrying results as immutable, value-compared properties.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace Syrilio.AltreAnagrafiche;

public sealed record CespiteRuoliResult(bool VisibilitaMantenuta);
/// <summary>
/// ParentId may be null.
/// </summary>
public sealed record CespiteRuoliAccess(bool CanSee, bool CanAssegna, bool CanCopia, int? ParentId);
