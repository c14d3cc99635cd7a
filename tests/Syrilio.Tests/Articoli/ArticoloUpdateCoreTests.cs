/*
 * Checks that UpdateCore with null notes leaves both note columns out of the update, so notes
 * copied by a duplication survive, and that it trims the code.
 */
using Syrilio.Articoli;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Articoli;

public class ArticoloUpdateCoreTests
{
    [Fact]
    public void Duplicating_without_changed_notes_keeps_the_copied_notes()
    {
        // One queued result: the update reports one affected row.
        var db = new FakeDb().Then(1);
        using var conn = db.Create();
        var rows = ArticoloWriteRepository.UpdateCore(conn, null!, 42,
            new ArticoloForm { CodArticolo = " A1 ", Descr = "Vite", IdTipoArticolo = 1, IdCategoriaMerce = 2 }, null, null);
        Assert.Equal(1, rows);
        var (sql, args) = db.Log.Single();
        Assert.DoesNotContain("NOTE_TXT", sql);
        Assert.DoesNotContain("NOTE_HTML", sql);
        Assert.Equal("A1", args["codArticolo"]);
        Assert.Equal(42, args["id"]);
    }
}
