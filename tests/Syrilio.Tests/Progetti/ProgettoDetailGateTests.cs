/*
 * Checks the project detail permission helpers against table-driven cases. ComputeCanEdit weighs
 * the update right, responsabile, perspective, interface membership and admin. ComputeCanDelete
 * and ComputeCanDuplicate share a single rule.
 */
using Syrilio.Privilegi;
using Syrilio.Progetti;
using Xunit;

namespace Syrilio.Tests.Progetti;

public class ProgettoDetailGateTests
{
    /// <summary>
    /// Builds a PersFlags with only perspective n set, so 0 or any value outside 1 to 5 sets none;
    /// the sixth flag is always false.
    /// </summary>
    static PersFlags Pers(int n) => new(n == 1, n == 2, n == 3, n == 4, n == 5, false);

    [Theory]
    [InlineData(true, false, 1, false, false, true)]  // Pers1
    [InlineData(true, true, 0, false, false, true)]   // responsabile
    [InlineData(true, false, 0, true, true, true)]    // interface admin
    [InlineData(true, false, 5, true, false, true)]   // interface member with Pers5
    [InlineData(true, false, 0, true, false, false)]  // plain interface member
    [InlineData(false, true, 1, false, false, false)] // no Update
    public void CanEdit(bool update, bool resp, int pers, bool interf, bool admin, bool expected) =>
        Assert.Equal(expected, ProgettoDetail.ComputeCanEdit(update, resp, Pers(pers), interf, admin));

    [Theory]
    [InlineData(2, false, true)]
    [InlineData(3, true, true)]
    [InlineData(3, false, false)]
    [InlineData(0, true, false)]
    public void CanDelete_and_CanDuplicate_need_a_global_perspective_or_Pers3_as_responsabile(int pers, bool resp, bool expected)
    {
        // One set of cases drives both methods, so a change to either rule must keep the other in
        // step.
        Assert.Equal(expected, ProgettoDetail.ComputeCanDelete(true, resp, Pers(pers)));
        Assert.Equal(expected, ProgettoDetail.ComputeCanDuplicate(true, resp, Pers(pers)));
    }
}
