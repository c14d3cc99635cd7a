using Syrilio.Common.Visibility;
using Syrilio.Riferimenti;
using Syrilio.Riferimenti.Domain;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Riferimenti;

public class RiferimentiTests
{
    const int Eventi = 14;

    [Fact]
    public void A_reference_needs_a_destination_before_the_database() =>
        Assert.Equal("Indicare la destinazione del riferimento",
            Fails(() => new RiferimentiWriteService(new RiferimentiWriteRepository(new FakeDb()), new FakeDb()).Create(Eventi, new RefCreate(1, 2, 0, null, []), 5)).Message);

    // Type 2 of module typeKord, with one integer field «Qta» (mandatory, at most 10).
    [Theory]
    [InlineData("abc", Eventi, "Valore non valido per il campo «Qta»")]
    [InlineData("11", Eventi, "Valore fuori dai limiti per il campo «Qta»")]
    [InlineData(" ", Eventi, "Il campo «Qta» è obbligatorio")]
    [InlineData("10", Eventi, "Lo stesso campo del riferimento compare piu volte")]
    [InlineData("10", 7, "Il tipo di riferimento non appartiene al modulo indicato")]
    [InlineData("10", Eventi, null)]   // goes on to write
    public void Values_and_type_are_checked_before_anything_is_written(string value, int typeKord, string? error)
    {
        var db = Db(
            [new Dictionary<string, object?> { ["IS_COMMON"] = "N" }],
            [new Dictionary<string, object?> { ["ID_EVA_REF_CDATA"] = 9, ["EVA_REF_CDATA_TYPE"] = 1, ["EVA_REF_CDATA_NAME"] = "Qta", ["OBBLIGATORIO"] = "Y", ["MIN_VALUE"] = null, ["MAX_VALUE"] = 10.0 }],
            [new Dictionary<string, object?> { ["MODULE_KORD_ID"] = typeKord }]);
        RefValueIn[] values = error?.StartsWith("Lo stesso") == true ? [new(9, 1, value), new(9, 1, value)] : [new(9, 1, value)];
        var call = () => new RiferimentiWriteService(new RiferimentiWriteRepository(db), db).Create(Eventi, new RefCreate(1, 2, 3, null, values), 5);
        if (error is null) Assert.Throws<NotSupportedException>(() => call());   // opens the write transaction
        else Assert.Equal(error, Fails(() => call()).Message);
    }

    [Theory]
    [InlineData(2, " 1,234.5 ", "1234.5")]
    [InlineData(3, "y", "Y")]
    [InlineData(7, "2026-12-25T10:30:00", "2026-12-25")]
    [InlineData(1, " ", null)]
    public void Values_are_stored_and_read_back_in_canonical_form(int code, string raw, string? expected) =>
        Assert.Equal(expected, RefValueCanon.FromDb(code, RefValueCanon.ToDb(code, raw)));

    [Fact]
    public void Memo_breaks_are_stored_as_crlf() => Assert.Equal("a\r\nb\r\nc", RefValueCanon.ToDb(6, "a\r\nb\rc"));

    [Theory]
    [InlineData("N", true)]
    [InlineData("Y", false)]   // a common type takes destinations of any type
    public void Destinations_search_the_type_module(string common, bool typeScoped)
    {
        var db = Db([new Dictionary<string, object?> { ["KORD_APP"] = 5, ["IS_COMMON"] = common }],
            [new Dictionary<string, object?> { ["ID"] = 3, ["DESCR"] = "C01 ACME" }]);
        var ctx = new VisibilityContext(5, 12, true, true, false, false, false, false, false);
        var found = new RiferimentiLookupRepository(db).Destinations(2, " acme ", ctx);
        Assert.Equal((3, "C01 ACME"), (found.Single().Id, found.Single().Descr));
        Assert.Equal("%acme%", db.Log[1].Args["like"]);
        Assert.Contains("GCF_ANAGRAFICA", db.Log[1].Sql);
        Assert.Equal(typeScoped, db.Log[1].Sql.Contains("EVA_REF_MODULE_TYPE"));
    }
}
