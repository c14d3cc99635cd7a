using Syrilio.Common;

namespace Syrilio.Clifor;

/// <summary>
/// Why the Clifor editor's <c>RagioneSociale</c> may be locked: the clifor is the main company
/// (<c>IS_MAIN_COMPANY</c>), or it is a prof's own clifor (<c>PROF_ID</c> set and no
/// <c>PARENT_PROF_ID</c>).
/// </summary>
public sealed record CliforRenameGuard(bool IsMainCompany, bool IsProfCompany, int ProfId)
{
    /// <summary>
    /// Locks nothing.
    /// </summary>
    public static readonly CliforRenameGuard None = new(false, false, 0);

    /// <summary>
    /// IsProfCompany needs a nonzero PROF_ID and a zero PARENT_PROF_ID. PROF_ID 7 with
    /// PARENT_PROF_ID 3 gives false.
    /// </summary>
    public static CliforRenameGuard FromRow(IDictionary<string, object?> r) => new(
        Cols.IsY(r, "IS_MAIN_COMPANY"),
        Cols.IntOr(r, "PARENT_PROF_ID") == 0 && Cols.IntOr(r, "PROF_ID") != 0,
        Cols.IntOr(r, "PROF_ID"));
}
