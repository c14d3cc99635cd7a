/*
 * Checks how PrivilegiRepository and Privs read module rights: several modules come back from a
 * single query, and the flags of each module are loaded once, in the order they are first asked
 * for.
 */
using Syrilio.Privilegi;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Privilegi;

public class PrivilegiTests
{
    [Fact]
    public void Privileges_of_several_modules_come_from_one_query_and_unlisted_ones_are_none()
    {
        var db = new FakeDb().Then(FakeDb.Rows("KORD_APP,PRIV_EXECUTE,PRIV_INSERT", [14, "Y", "N"], [99, "Y", "Y"]));
        var map = new PrivilegiRepository(db).ForUserKordApps(5, [14, 14, 7]);
        // The duplicate 14 collapses and input order is kept, while row 99 is dropped because it
        // was not asked for.
        Assert.Equal([14, 7], map.Keys);
        Assert.Equal(new Syrilio.Privilegi.Privilegi(true, false, false, false, false), map[14]);
        Assert.Equal(Syrilio.Privilegi.Privilegi.None, map[7]);
        Assert.Empty(new PrivilegiRepository(new FakeDb()).ForUserKordApps(5, []));   // no query without modules
        Assert.Single(db.Log);
    }

    [Fact]
    public void Flags_of_a_module_are_read_once_and_manage_looks_at_every_row()
    {
        var p = new Privs().Grant(38, "EXECUTE").Grant(38, "PERS1");
        Assert.True(p.ForUserKordApp(1, 38).Execute);
        // The pers flags come from the first row of module 38 only, yet HasManageForKordApp also
        // sees the PERS1 row.
        Assert.False(p.HasPers1OrPers2ForKordApp(1, 38));   // first row only
        Assert.True(p.HasManageForKordApp(1, 38));
        Assert.Equal(PersFlags.None, p.PersFlagsForKordApp(1, 7));
        Assert.Equal([38, 7], p.Loaded);
    }
}
