using Microsoft.AspNetCore.Http;
using Syrilio.Collegamenti;
using Syrilio.Common;
using Syrilio.Privati;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Privati;

public class PrivatiTests
{
    const int Kord = 46;
    static PrivatiController Controller(string grants) =>
        new(new PrivatoRepository(new FakeDb()), new PrivatoWriteService(new PrivatoWriteRepository(new FakeDb())), As(Kord, grants));

    [Theory]
    [InlineData("EUD", 3, "403")]
    [InlineData("EI", null, "idTipoAnagr")]
    [InlineData("EI", 3, "sql")]   // the type's flags come from the database, never from the form
    public void Create_needs_insert_then_a_type(string grants, int? tipo, string outcome) =>
        Outcome(outcome, () => Controller(grants).Create(new PrivatoForm { IdTipoAnagr = tipo, Cognome = "Bianchi", Nome = "Anna" }));

    static string[] Errors(PrivatoForm f, PrivatoTipoFlags? tipo)
    {
        try { PrivatoRules.Validate(f, tipo); return []; }
        catch (ApiException e) { return e.Errors?.Select(x => x.Field).ToArray() ?? [e.Field!]; }
    }

    static readonly PrivatoForm Anna = new() { IdTipoAnagr = 2, Codice = "P1", Cognome = "Bianchi", Nome = "Anna", Stato = "3" };

    [Theory]
    [InlineData("unknown type", "idTipoAnagr")]
    [InlineData("code of 11", "codice")]
    [InlineData("province of 3", "codProvincia")]
    [InlineData("active, type without Attivo", "stato")]
    [InlineData("no code, type needs one", "codice")]
    public void Form_rules(string rule, string field)
    {
        var tipo = new PrivatoTipoFlags(StatoAttivo: !rule.StartsWith("active"), MatricolaRichiesta: rule.StartsWith("no code"));
        var f = rule switch
        {
            "code of 11" => Anna with { Codice = "12345678901" },
            "province of 3" => Anna with { CodProvincia = "MIL" },
            "active, type without Attivo" => Anna with { Stato = "1" },
            "no code, type needs one" => Anna with { Codice = " " },
            _ => Anna,
        };
        Assert.Equal([field], Errors(f, rule == "unknown type" ? null : tipo));
    }

    [Fact]
    public void An_active_person_of_a_coded_type_needs_the_full_record() =>
        Assert.Equal(["indirizzo", "cap", "comune", "codProvincia", "dataNascita", "luogoNascita", "statoCivile", "idTitoloDiStudio"],
            Errors(Anna with { Stato = "1" }, new PrivatoTipoFlags(true, true)));

    [Fact]
    public void Custom_data_draft_needs_insert_and_a_type() =>
        Outcome("tipoId", () => new PrivatoCdataController(null!, null!, null!, As(Kord, "EI")).Draft(0));

    [Theory]
    [InlineData("E", 10, "403")]
    [InlineData("EU", 10, "sql")]
    public void Photo_upload_checks_grant_and_size(string grants, int length, string outcome) =>
        Outcome(outcome, () => new PrivatoFotoController(new PrivatoWriteRepository(new FakeDb()), As(Kord, grants))
            .Put(3, new FormFile(new MemoryStream(new byte[10]), 0, length, "file", "f.jpg")));

    [Fact]
    public void Links_and_reminders_follow_the_privati_grants()
    {
        Outcome("403", () => new PrivatoCollegamentiController(new CollegamentiRepository(new FakeDb()), As(Kord, "IUD")).Get(3));
        Outcome("403", () => new PrivatoPromemoriaController(null!, null!, As(Kord, "E")).Create(3, null!));
    }
}
