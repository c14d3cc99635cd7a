/*
 * Tests RubricaController behind RubricaAccessService, with grants given per kord: 9 for the
 * address book and 7 for personale. Lists need Execute plus their own tab, and accounts open only
 * from the user's clienti list. Staff custom data depends on a further grant.
 */
using Syrilio.Config;
using Syrilio.Rubrica;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Rubrica;

// Address-book grants (Kord 9): Execute, then Pers1 clienti, Pers2 fornitori, Pers3 staff, Pers4 privati.
public class RubricaTests
{
    /// <summary>
    /// One dictionary feeds both the signed user and the grant lookup, so the two always agree.
    /// </summary>
    static RubricaController Controller(IDbConnectionFactory db, string rubrica, string personale = "")
    {
        var grants = new Dictionary<int, string> { [9] = rubrica, [7] = personale };
        return new RubricaController(new RubricaAccessService(As(grants), Grants(grants)), new RubricaRepository(db));
    }

    /// <summary>
    /// 1234 lacks Execute, E1 lacks the Pers2 tab for fornitori, and E123 lacks the Pers4 tab for
    /// privati. Allowed lists reach the FakeDb and end with the SQL outcome.
    /// </summary>
    [Theory]
    [InlineData("1234", "clienti", "403")]  // no Execute
    [InlineData("E1", "fornitori", "403")]
    [InlineData("E1", "clienti", "sql")]
    [InlineData("E3", "personale", "sql")]
    [InlineData("E123", "privati", "403")]
    public void Each_list_needs_execute_and_its_tab(string grants, string list, string outcome)
    {
        var c = Controller(new FakeDb(), grants);
        Outcome(outcome, () => _ = list switch
        {
            "clienti" => c.Clienti().Count, "fornitori" => c.Fornitori().Count,
            "personale" => c.Personale().Count, _ => c.Privati().Count,
        });
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(11, false)]   // not in the user's clienti list
    public void An_account_opens_only_from_the_user_own_list(int idConto, bool visible)
    {
        // The first row set is the clienti list, which holds only account 10, and the second holds
        // its contacts.
        var db = Db([new Dictionary<string, object?> { ["ID_CONTO"] = 10, ["RAGIONE_SOCIALE"] = "ACME" }],
            [new Dictionary<string, object?> { ["ID_CONTATTO"] = 4, ["COGNOME"] = "Verdi", ["NOME"] = null }]);
        var c = Controller(db, "E1");
        if (!visible) { Outcome("403", () => c.Contatti(idConto)); return; }
        var contatto = Assert.Single(c.Contatti(idConto));
        Assert.Equal((4, "Verdi"), (contatto.IdContatto, contatto.Contatto));
        Assert.Equal(2, (int)db.Log[0].Args["pers1"]!);   // without Clifor Pers1 the list keeps the user's types only
    }

    [Fact]
    public void Staff_custom_data_is_empty_without_the_datip_grant()
    {
        // When the staff member is found, the data comes back empty because kord 7 grants only E;
        // with no rows the request is refused with 403.
        var db = Db([new Dictionary<string, object?> { ["X"] = null }], [new Dictionary<string, object?> { ["ID_DIPENDENTE"] = 3 }]);
        Assert.Empty(Controller(db, "E3", personale: "E").PersonaleDatiPersonalizzati(3));
        Outcome("403", () => Controller(Db(NoRows, NoRows), "E3", personale: "E").PersonaleDatiPersonalizzati(3));
    }
}
