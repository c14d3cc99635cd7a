/*
 * Tests the personnel registry on Kord 7: the controller's grant and type checks, the type lookup,
 * the detail mapping, the field rules, the codice fiscale check and the photo controller. Users
 * are signed in with letter grants through Signed.As. Signed.Outcome reads each result as a
 * refusal, the field of a validation error, or "sql" when the call reached the database. Tests
 * that seed FakeDb with rows then read db.Log to check the arguments bound to the queries. The
 * rules are also called directly through PersonaleRules.Validate with a TipoAnagrFlags pair, and
 * the failing field names are compared.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Common;
using Syrilio.Personale;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Personale;

public class PersonaleTests
{
    /// <summary>
    /// Every grant and controller in this class is keyed by this number, so the user has privileges
    /// only on this Kord.
    /// </summary>
    const int Kord = 7;
    /// <summary>
    /// Each repository gets its own empty FakeDb, so the first query a call reaches fails as "sql".
    /// The null dependencies are not reached by the calls that use this helper.
    /// </summary>
    static PersonaleController Controller(string grants) =>
        new(new PersonaleRepository(new FakeDb()), new PersonaleWriteService(new PersonaleWriteRepository(new FakeDb(), null!)),
            As(Kord, grants), null!);

    /// <summary>
    /// "EUD" has no I, so it is refused with 403 before the type is looked at. "EI" without a type
    /// fails on idTipoAnagr. "EI" with type 3 passes both checks and reaches the database.
    /// </summary>
    [Theory]
    [InlineData("EUD", 3, "403")]   // no Insert
    [InlineData("EI", null, "idTipoAnagr")]
    [InlineData("EI", 3, "sql")]    // the type's flags are read next
    public void Create_needs_insert_then_a_type(string grants, int? tipo, string outcome)
    {
        var c = Controller(grants);
        Outcome(outcome, () => c.Create(new PersonaleForm { IdTipoAnagr = tipo, Cognome = "Rossi" }));
    }

    /// <summary>
    /// With no type row the message is the nonexistent-type text. With a row whose VISIBILE is "N"
    /// it is TipoNonVisibile.
    /// </summary>
    [Theory]
    [InlineData(false, "N", "Tipo anagrafica inesistente")]
    [InlineData(true, "N", PersonaleWriteService.TipoNonVisibile)]
    public void The_type_is_read_for_the_caller(bool exists, string visible, string message)
    {
        // The type query is answered with either one flag row or no rows.
        var db = Db(exists ? [new Dictionary<string, object?> { ["STATO_ATTIVO"] = "Y", ["MATRICOLA"] = "N", ["VISIBILE"] = visible }] : NoRows);
        // The grant "EI2" expands to EXECUTE, INSERT and PERS2 through Signed.Grants.
        var c = new PersonaleController(null!, new PersonaleWriteService(new PersonaleWriteRepository(db, null!)), As(Kord, "EI2"), null!);
        Assert.Equal(message, Fails(() => c.Create(Valid)).Message);
        // The type query is bound to the form's type 3, to the PERS level 2 taken from "EI2", and
        // to user id 5 of the signed-in user.
        Assert.Equal((3, 2, 5), ((int)db.Log[0].Args["idTipoAnagr"]!, (int)db.Log[0].Args["pers1Personale"]!, (int)db.Log[0].Args["idUtente"]!));
    }

    [Fact]
    public void Active_types_are_those_granted_to_the_user()
    {
        // The single active type row must map to a type with Id 4.
        var db = Db([new Dictionary<string, object?> { ["ID_TIPO_ANAGR"] = 4, ["DESCR_TIPO_ANAGR"] = "Dipendente", ["STATO_ATTIVO"] = "Y" }]);
        // The grant "E1" expands to EXECUTE and PERS1. The PERS level becomes the pers1Personale
        // argument checked below.
        var t = new PersonaleController(new PersonaleRepository(db), null!, As(Kord, "E1"), null!).TipiAnagrAttivi();
        Assert.Equal(4, t.Single().Id);
        Assert.Equal(1, db.Log[0].Args["pers1Personale"]);   // Pers1 sees every type
    }

    [Fact]
    public void The_detail_reads_the_e_mails_as_the_write_side_stores_them()
    {
        // The same row feeds both the read side and PersonaleWriteRepository.FormOf. The test
        // fails if the two map E_MAIL and EMAIL_SECONDARIA to different fields.
        var row = new Dictionary<string, object?> { ["ID_DIPENDENTE"] = 3, ["E_MAIL"] = "lavoro@x.it", ["EMAIL_SECONDARIA"] = "casa@x.it" };
        // The first query is answered with the count 0 and the second with the row.
        var c = new PersonaleController(new PersonaleRepository(new FakeDb().Then(0, Table([row]))), null!, As(Kord, "E"), null!);
        var d = Assert.IsType<PersonaleDetail>(Assert.IsType<OkObjectResult>(c.Detail(3)).Value);
        var stored = PersonaleWriteRepository.FormOf(row);
        Assert.Equal((stored.Email, stored.EmailSecondaria), (d.Email, d.EmailSecondaria));
    }

    /// <summary>
    /// A complete active employee: Stato "1", a matricola, hiring date 2020-05-01 and the full
    /// address and birth block. It passes with both type flags set.
    /// </summary>
    static readonly PersonaleForm Valid = new()
    {
        IdTipoAnagr = 3, Cognome = "Rossi", Nome = "Mario", Stato = "1", NroMatricola = "7", DataAssunzione = "2020-05-01",
        Indirizzo = "Via Roma 1", Cap = "20100", Comune = "Milano", CodProvincia = "MI", DataNascita = "1985-12-10",
        LuogoNascita = "Milano", StatoCivile = "C", IdTitoloDiStudio = 2,
    };

    /// <summary>
    /// Returns the field names of the validation errors, or an empty array when the form passes.
    /// Here a thrown ApiException is expected to carry an Errors list.
    /// </summary>
    static string[] Errors(PersonaleForm f, bool attivo = true, bool matricola = true)
    {
        try { PersonaleRules.Validate(f, new TipoAnagrFlags(attivo, matricola)); return []; }
        catch (ApiException e) { return e.Errors!.Select(x => x.Field).ToArray(); }
    }

    [Fact]
    public void A_full_active_employee_passes() => Assert.Empty(Errors(Valid));

    /// <summary>
    /// Each row alters Valid in one way and expects its field among the errors. The last two
    /// booleans are the type's attivo and matricola flags.
    /// </summary>
    [Theory]
    [InlineData("stato", "1", null, null, false, true)]                 // the type admits no Attivo
    [InlineData("nroMatricola", "3", null, null, true, true)]           // matricola for any stato
    [InlineData("dataCessazione", "2", null, null, true, true)]         // Cessato needs the date
    [InlineData("dataCessazione", "1", "2024-01-01", null, true, true)] // a date needs Cessato
    [InlineData("dataCessazione", "2", "2020-04-30", null, true, false)] // before hiring, any type
    [InlineData("telefono", "1", null, "(+39)", true, true)]            // under 4 digits
    public void Rules_of_the_type_and_stato(string field, string stato, string? cessazione, string? tel, bool attivo, bool matricola)
    {
        // When no cessation date is given, stato "2" gets 2024-01-01 unless the field under test
        // is dataCessazione. This isolates each rule. For example, row three keeps a null date and
        // must fail on dataCessazione. The matricola is dropped only in the nroMatricola row.
        var f = Valid with { Stato = stato, DataCessazione = cessazione ?? (stato == "2" && field != "dataCessazione" ? "2024-01-01" : null),
            Telefono = tel, NroMatricola = field == "nroMatricola" ? null : "7" };
        Assert.Contains(field, Errors(f, attivo, matricola));
    }

    /// <summary>
    /// The comparison is ordered, so the validator must report these nine fields in exactly this
    /// order.
    /// </summary>
    [Fact]
    public void An_active_employee_of_a_matricola_type_needs_the_full_address_block() =>
        Assert.Equal(["dataAssunzione", "indirizzo", "cap", "comune", "codProvincia", "dataNascita", "luogoNascita", "statoCivile", "idTitoloDiStudio"],
            Errors(new PersonaleForm { IdTipoAnagr = 1, Cognome = "R", Nome = "M", Stato = "1", NroMatricola = "7" }));

    /// <summary>
    /// The full 16-character code passes. A different last letter fails, and so does a code one
    /// character short.
    /// </summary>
    [Theory]
    [InlineData("RSSMRA85T10A562S", true)]
    [InlineData("RSSMRA85T10A562T", false)] // wrong check letter
    [InlineData("RSSMRA85T10A562", false)]
    public void Codice_fiscale_check_letter(string cf, bool ok) => Assert.Equal(ok, PersonaleRules.IsValidCodiceFiscale(cf));

    /// <summary>
    /// "EI" has no U, so it is refused with 403. A declared 9 MiB upload fails on the "file" field.
    /// A 10-byte upload passes both checks and reaches storage.
    /// </summary>
    [Theory]
    [InlineData("EI", 10, "403")]
    [InlineData("EU", 9 * 1024 * 1024, "file")]
    [InlineData("EU", 10, "sql")]
    public void Photo_upload_checks_grant_and_size_before_storing(string grants, int length, string outcome)
    {
        var c = new PersonaleFotoController(new PersonaleWriteRepository(new FakeDb(), null!), As(Kord, grants));
        // The stream holds at most 10 bytes while the FormFile declares the full length. The size
        // check therefore has to rely on the declared Length.
        var file = new FormFile(new MemoryStream(new byte[Math.Min(length, 10)]), 0, length, "file", "f.png");
        Outcome(outcome, () => c.Upload(3, file));
    }

    [Theory]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "image/jpeg")]
    [InlineData(new byte[0], null)]   // an empty stored photo is no photo
    public void Photo_is_served_with_its_sniffed_type_and_never_cached(byte[] stored, string? mime)
    {
        // The photo query returns one FOTO row with the given bytes.
        var c = new PersonaleFotoController(new PersonaleWriteRepository(new FakeDb().Then(FakeDb.Rows("FOTO", [stored])), null!), As(Kord, "E"))
            { ControllerContext = new() { HttpContext = new DefaultHttpContext() } };
        var r = c.Get(3);
        // An empty stored array must give NotFound rather than an empty file.
        if (mime is null) { Assert.IsType<NotFoundResult>(r); return; }
        Assert.Equal(mime, Assert.IsType<FileContentResult>(r).ContentType);
        // The response must forbid caching.
        Assert.Equal("no-store", c.Response.Headers.CacheControl.ToString());
    }
}
