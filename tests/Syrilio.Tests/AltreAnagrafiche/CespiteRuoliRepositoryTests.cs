/*
 * Feeds canned query results through FakeDb to check how CespiteRuoliRepository derives role
 * rights and lists roles, and which arguments it sends.
 */
using Syrilio.AltreAnagrafiche;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.AltreAnagrafiche;

public class CespiteRuoliRepositoryTests
{
    /// <summary>
    /// Column order of the single access row each test queues; the values are given positionally in
    /// this order.
    /// </summary>
    const string Cols = "ID_CESPITE_PADRE,ISLOCKED,IS_TEMPLATE,CAN_ADMIN,CAN_SEE";

    [Theory]
    [InlineData(null, "Y", true, false, false)]   // a locked root refuses new roles
    [InlineData(7, "Y", true, true, true)]        // the lock of a child does not count; pers1 copies from the parent
    [InlineData(null, "N", false, true, false)]   // nothing to copy without a parent
    public void Access_reads_what_the_user_may_do_with_the_roles(int? parent, string locked, bool pers1, bool assegna, bool copia)
    {
        var db = new FakeDb().Then(FakeDb.Rows(Cols, [parent, locked, 0, 1, 1]));
        var access = new CespiteRuoliRepository(db).Access(3, 5, pers1)!;
        Assert.Equal((assegna, copia, parent), (access.CanAssegna, access.CanCopia, access.ParentId));
        Assert.Equal(3, db.Log[0].Args["id"]);
    }

    [Fact]
    public void The_roles_list_follows_the_scope_visibility_setting()
    {
        // The first queued result, Y, answers the scope visibility setting; the second is the role
        // list itself.
        var db = new FakeDb().Then("Y", FakeDb.Rows("ID_UTENTE,DESCR_UTENTE,AMBITI", [6, "Bianchi", "Qualità"]));
        var ruolo = Assert.Single(new CespiteRuoliRepository(db).Ruoli(3, 5));
        // With the setting on, the list query receives scope 1 and the scopes text comes through
        // on the role.
        Assert.Equal<(object?, object?)>(("Qualità", 1), (ruolo.Ambiti, db.Log[^1].Args["scope"]));
    }

    [Fact]
    public void A_template_has_no_roles() =>
        Assert.Null(new CespiteRuoliRepository(new FakeDb().Then(FakeDb.Rows(Cols, [null, "N", 1, 1, 1]))).Access(3, 5, true));
}
