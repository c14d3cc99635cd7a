/*
 * Checks the per-document rules for checkout ownership, deletion and row management, each worked
 * out from ids and flags alone.
 */
using Syrilio.Documenti;
using Xunit;

namespace Syrilio.Tests.Documenti;

public class DocRulesTests
{
    [Fact]
    public void Checkout_cycle_belongs_to_the_user_who_took_it()
    {
        // A free document can be checked out, but one held by user 7 cannot be taken by user 5;
        // only the holder checks in.
        Assert.True(DocRules.CanCheckout(null, 5));
        Assert.False(DocRules.CanCheckout(7, 5));
        Assert.True(DocRules.CanCheckin(5, 5));
        Assert.False(DocRules.CanCheckin(null, 5));
        // Undoing another user's checkout needs elevation, and without a holder there is nothing
        // to undo.
        Assert.False(DocRules.CanUndo(7, 5, elevated: false));
        Assert.True(DocRules.CanUndo(7, 5, elevated: true));
        Assert.False(DocRules.CanUndo(null, 5, elevated: true));
    }

    [Fact]
    public void A_checked_out_document_cannot_be_deleted_and_obsolete_ones_need_the_grant()
    {
        // A non-null holder blocks deletion.
        Assert.False(DocRules.CanDelete(3));
        Assert.True(DocRules.CanDelete(null));
        // An obsolete document stays closed without the grant to open obsolete ones.
        Assert.False(DocRules.CanOpenControlledDocument(isObsolete: true, canOpenObsolete: false));
        // Another user's row can be managed only with the manage-any right.
        Assert.True(DocRules.CanManageRow(creator: 2, userId: 9, canManageAny: true));
        Assert.False(DocRules.CanManageRow(creator: 2, userId: 9, canManageAny: false));
    }
}
