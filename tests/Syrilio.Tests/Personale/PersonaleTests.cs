using Microsoft.AspNetCore.Http;
using Syrilio.Common;
using Syrilio.Personale;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Personale;

public class PersonaleTests
{
    const int Kord = 7;
    static PersonaleController Controller(string grants) =>
        new(new PersonaleRepository(new NoDb()), new PersonaleWriteService(new PersonaleWriteRepository(new NoDb(), null!)),
            As(Kord, grants), null!);

    [Theory]
    [InlineData("EUD", 3, "403")]   // no Insert
    [InlineData("EI", null, "idTipoAnagr")]
    [InlineData("EI", 3, "sql")]    // the type's flags are read next
    public void Create_needs_insert_then_a_type(string grants, int? tipo, string outcome)
    {
        var c = Controller(grants);
        Outcome(outcome, () => c.Create(new PersonaleForm { IdTipoAnagr = tipo, Cognome = "Rossi" }));
    }

    [Fact]
    public void Delete_needs_the_delete_grant() => Forbidden(() => Controller("EIU").Delete(4));

    static readonly PersonaleForm Valid = new()
    {
        IdTipoAnagr = 1, Cognome = "Rossi", Nome = "Mario", Stato = "1", NroMatricola = "7", DataAssunzione = "2020-05-01",
        Indirizzo = "Via Roma 1", Cap = "20100", Comune = "Milano", CodProvincia = "MI", DataNascita = "1985-12-10",
        LuogoNascita = "Milano", StatoCivile = "C", IdTitoloDiStudio = 2,
    };

    static string[] Errors(PersonaleForm f, bool attivo = true, bool matricola = true)
    {
        try { PersonaleRules.Validate(f, new TipoAnagrFlags(attivo, matricola)); return []; }
        catch (ApiException e) { return e.Errors!.Select(x => x.Field).ToArray(); }
    }

    [Fact]
    public void A_full_active_employee_passes() => Assert.Empty(Errors(Valid));

    [Theory]
    [InlineData("stato", "1", null, null, false, true)]                 // the type admits no Attivo
    [InlineData("nroMatricola", "3", null, null, true, true)]           // matricola for any stato
    [InlineData("dataCessazione", "2", null, null, true, true)]         // Cessato needs the date
    [InlineData("dataCessazione", "1", "2024-01-01", null, true, true)] // a date needs Cessato
    [InlineData("dataCessazione", "2", "2020-04-30", null, true, false)] // before hiring, any type
    [InlineData("telefono", "1", null, "(+39)", true, true)]            // under 4 digits
    [InlineData("telefono", "1", null, "02 12a4", true, true)]          // a letter
    public void Rules_of_the_type_and_stato(string field, string stato, string? cessazione, string? tel, bool attivo, bool matricola)
    {
        var f = Valid with { Stato = stato, DataCessazione = cessazione ?? (stato == "2" && field != "dataCessazione" ? "2024-01-01" : null),
            Telefono = tel, NroMatricola = field == "nroMatricola" ? null : "7" };
        Assert.Contains(field, Errors(f, attivo, matricola));
    }

    [Fact]
    public void An_active_employee_of_a_matricola_type_needs_the_full_address_block() =>
        Assert.Equal(["dataAssunzione", "indirizzo", "cap", "comune", "codProvincia", "dataNascita", "luogoNascita", "statoCivile", "idTitoloDiStudio"],
            Errors(new PersonaleForm { IdTipoAnagr = 1, Cognome = "R", Nome = "M", Stato = "1", NroMatricola = "7" }));

    [Theory]
    [InlineData("RSSMRA85T10A562S", true)]
    [InlineData(" rssmra85t10a562s ", true)]
    [InlineData("RSSMRA85T10A562T", false)] // wrong check letter
    [InlineData("RSSMRA85T10A562", false)]
    public void Codice_fiscale_check_letter(string cf, bool ok) => Assert.Equal(ok, PersonaleRules.IsValidCodiceFiscale(cf));

    [Theory]
    [InlineData("EI", 10, "403")]
    [InlineData("EU", 0, "file")]
    [InlineData("EU", 9 * 1024 * 1024, "file")]
    [InlineData("EU", 10, "sql")]
    public void Photo_upload_checks_grant_and_size_before_storing(string grants, int length, string outcome)
    {
        var c = new PersonaleFotoController(new PersonaleWriteRepository(new NoDb(), null!), As(Kord, grants));
        var file = new FormFile(new MemoryStream(new byte[Math.Min(length, 10)]), 0, length, "file", "f.png");
        Outcome(outcome, () => c.Upload(3, file));
    }
}
