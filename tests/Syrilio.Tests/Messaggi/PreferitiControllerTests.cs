/*
 * Tests PreferitiController.ForRecord with an access stub. When the record is usable, it reads the
 * record's fields and the saved favourite and builds a default name. When it is not, the call
 * fails before any query.
 */
using Syrilio.Common;
using Syrilio.Preferiti;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Support.FakeDb;

namespace Syrilio.Tests.Messaggi;

public class PreferitiControllerTests
{
    private sealed class Access(bool usable) : PreferitiAccess(null!, null!, null!, null!, null!)
    {
        public override bool CanUse(int kordApp, int objId) => usable;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_record_favourite_is_read_with_its_default_name_only_when_the_record_is_usable(bool usable)
    {
        // The first answer supplies the record fields P0 and P1. The second supplies the saved
        // favourite id and name.
        var db = new FakeDb().Then(Rows("P0,P1", ["A1", "Vite"]), Rows("ID_FAVOURITE_ACTIVITY,DESC2", [3, "Mia vite"]));
        var controller = new PreferitiController(new PreferitiRepository(db), new Access(usable), Http.Current(Http.Context(Http.Rossi)));

        var e = Record.Exception(() => Assert.Equal(new PreferitoRecord(3, "Mia vite", "Articoli A1 Vite"), controller.ForRecord(4, 10)));

        Assert.Equal(usable, e is null);
        // Two queries when usable; none when refused, so access is checked first.
        Assert.Equal(usable ? 2 : 0, db.Log.Count);
    }
}
