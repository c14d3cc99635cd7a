using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Articoli;
using Syrilio.Common;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Articoli;

public class ArticoliTests
{
    const int Kord = 4;
    static readonly ArticoloForm Vite = new()
    {
        CodArticolo = "V10", Descr = "Vite", InternalExternal = 1, Stato = "A", IdTipoArticolo = 1, IdCategoriaMerce = 2, CodUmGestione = "PZ",
    };

    static ArticoloWriteRepository Repo() => new(new FakeDb(), null!);

    [Theory]
    [InlineData("EUD", "V10", "403")]
    [InlineData("EI", "", "codArticolo")]
    [InlineData("EI", "V10", "sql")]   // type and category are checked in the database
    public void Create_needs_insert_then_a_valid_form(string grants, string cod, string outcome) =>
        Outcome(outcome, () => new ArticoloController(new ArticoloRepository(new FakeDb()), new ArticoloWriteService(Repo()), As(Kord, grants))
            .Create(Vite with { CodArticolo = cod }));

    [Theory]
    [InlineData("purchase without unit", "codUmAcquisto")]
    [InlineData("sale without unit", "codUmVendita")]
    [InlineData("stato a", "stato")]
    [InlineData("competitor 3", "internalExternal")]
    [InlineData("category 0", "idCategoriaMerce")]
    public void Form_rules(string rule, string field)
    {
        var f = rule switch
        {
            "purchase without unit" => Vite with { ArtAcquisto = true },
            "sale without unit" => Vite with { ArtVendita = true, CodUmAcquisto = "KG" },
            "stato a" => Vite with { Stato = "a" },
            "competitor 3" => Vite with { InternalExternal = 3 },
            _ => Vite with { IdCategoriaMerce = 0 },
        };
        var e = Assert.Throws<ApiException>(() => ArticoloRules.Validate(f));
        Assert.Equal([field], e.Errors!.Select(x => x.Field));
    }

    [Fact]
    public void Stored_row_reads_back_as_the_form()
    {
        var f = ArticoloWriteRepository.FormOf(new Dictionary<string, object?>
        {
            ["COD_ARTICOLO"] = "V10", ["DESCR_ARTICOLO"] = "Vite", ["INTERNAL_EXTERNAL"] = 2, ["ART_ACQUISTO"] = "Y", ["ART_VENDITA"] = "N",
            ["COD_UM_ACQUISTO"] = "KG", ["PESO_ACQUISTO"] = 1.5m, ["PZZO_VENDITA"] = "2.25", ["NOTE_HTML"] = "<html><body><b>x</b></body></html>",
        });
        Assert.Equal(("V10", "Vite", 2, true, false, "KG", 1.5m, 2.25m, "<b>x</b>"),
            (f.CodArticolo, f.Descr, f.InternalExternal, f.ArtAcquisto, f.ArtVendita, f.CodUmAcquisto, f.PesoAcquisto, f.PzzoVendita, f.NoteBodyHtml));
    }

    [Theory]
    [InlineData(true, "E", 10, "403")]
    [InlineData(true, "EU", 9 * 1024 * 1024, "file")]
    [InlineData(true, "EU", 10, "sql")]
    public void Photo_uploads_check_grant_and_size(bool second, string grants, int length, string outcome)
    {
        var file = new FormFile(new MemoryStream(new byte[10]), 0, length, "file", "f.png");
        Func<IActionResult> call = second
            ? () => new ArticoloFotoSecondController(Repo(), As(Kord, grants)).Upload(3, file)
            : () => new ArticoloFotoController(Repo(), As(Kord, grants)).Upload(3, file);
        Outcome(outcome, () => call());
    }

    [Fact]
    public void Notes_conversion_needs_update() =>
        Outcome("403", () => new ArticoloNoteHtmlController(null!, null!, As(Kord, "EID")).Convert());
}
