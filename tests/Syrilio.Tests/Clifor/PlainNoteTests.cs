/*
 * Checks that updating customers, private persons, personnel and articles keeps the stored
 * plain-text note when the form carries none. The replies are, in order: 1 or 0 for whether the
 * table's row has an HTML note, "1500" as the stored plain note, and 1 as the update count.
 */
using Syrilio.Articoli;
using Syrilio.Clifor;
using Syrilio.Personale;
using Syrilio.Privati;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Clifor;

public class PlainNoteTests
{
    [Theory]
    [InlineData("GCF_ANAGRAFICA", true)]
    [InlineData("CIT_ANAGRAFICA", false)]
    [InlineData("PER_ANAGRAFICA", true)]
    [InlineData("ART_ANAGRAFICA", false)]
    public void A_save_keeps_the_plain_note_that_the_form_did_not_show(string table, bool hasHtmlColumn)
    {
        var db = new FakeDb().Then(hasHtmlColumn ? 1 : 0, "1500", 1);
        var prior = new Dictionary<string, object?>();
        _ = table switch
        {
            "GCF_ANAGRAFICA" => new CliforWriteRepository(db, null!).Update(9, CliforWriteService.FormOf(prior), null, null, prior, null),
            "CIT_ANAGRAFICA" => new PrivatoWriteRepository(db).Update(9, new(), null, null, prior),
            "PER_ANAGRAFICA" => new PersonaleWriteRepository(db, null!).Update(9, new(), null, null, prior),
            _ => new ArticoloWriteRepository(db, null!).Update(9, new() { CodArticolo = "A1", Descr = "Vite" }, null, null, prior),
        };
        // The UPDATE must carry the stored "1500" as noteTxt, since prior and the form supply no
        // note.
        Assert.Equal("1500", db.Log.Single(l => l.Sql.StartsWith($"UPDATE {table}")).Args["noteTxt"]);
        // A row with an HTML note is not read back, so the user can still clear that note.
        Assert.Equal(hasHtmlColumn, db.Log.Single(l => l.Sql.StartsWith($"SELECT NOTE_TXT FROM {table}")).Sql.EndsWith("NOTE_HTML IS NULL"));
    }
}
