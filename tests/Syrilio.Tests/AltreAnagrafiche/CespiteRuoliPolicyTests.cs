/*
 * Covers the two role policies: assigning roles needs admin rights on an unlocked record, and
 * copying them needs Pers1 plus a parent.
 */
using Syrilio.AltreAnagrafiche;
using Xunit;

namespace Syrilio.Tests.AltreAnagrafiche;

public class CespiteRuoliPolicyTests
{
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]    // a locked record keeps its roles
    [InlineData(false, false, false)]
    public void Roles_are_assigned_by_an_admin_of_an_unlocked_record(bool canAdmin, bool locked, bool expected) =>
        Assert.Equal(expected, AltreAnagrafichePolicy.CanAssegnaRuoli(canAdmin, locked));

    /// <summary>
    /// A parent id of 0 is treated the same as no parent at all.
    /// </summary>
    [Theory]
    [InlineData(true, 12, true)]
    [InlineData(true, null, false)]    // no parent to copy from
    [InlineData(true, 0, false)]
    [InlineData(false, 12, false)]
    public void Roles_are_copied_from_the_parent_only_with_pers1(bool pers1, int? parentId, bool expected) =>
        Assert.Equal(expected, AltreAnagrafichePolicy.CanCopiaRuoli(pers1, parentId));
}
