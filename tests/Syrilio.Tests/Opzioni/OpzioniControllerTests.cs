/*
 * Tests `OpzioniController` permission rules for the options catalog, loading and deleting. Each
 * controller is built from a user type and a map of per-module grants. The two AppMan user tests
 * go through `OpzioniRepository` over a queued `FakeDb` and check the SQL it emits.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Opzioni;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Opzioni;

public class OpzioniControllerTests
{
    /// <summary>
    /// `tipoUtente` replaces the signed user's type, and the dictionary maps module ids to grant
    /// letters.
    /// </summary>
    static OpzioniController Controller(int tipoUtente, Dictionary<int, string> grants) =>
        new(Http.Current(Http.Context(Http.Rossi with { TipoUtente = tipoUtente }), Signed.Grants(grants)), new OpzioniRepository(new FakeDb()), null!, null!, null!);

    [Theory]
    [InlineData(0, false)]
    [InlineData(2, true)]
    public void Catalog_shows_areas_the_user_may_open_and_project_parameters_to_the_administrator_only(int tipoUtente, bool parametri)
    {
        // Module 64 has "I" but no "E", so its area stays hidden. Execute on 39 opens only
        // "progetti". The "parametri" section appears only for user type 2.
        var areas = Controller(tipoUtente, new() { [39] = "EU", [64] = "I" }).Catalog();
        var progetti = Assert.Single(areas);   // execute opens an area
        Assert.Equal("progetti", progetti.Key);
        Assert.Equal(parametri, progetti.Sections.Any(s => s.Key == "parametri"));
        var tipi = progetti.Sections.Single(s => s.Key == "tipi-progetto");
        // Grants "EU" on module 39 allow update only, so insert and delete are false.
        Assert.Equal((false, true, false), (tipi.CanInsert, tipi.CanUpdate, tipi.CanDelete));
    }

    /// <summary>
    /// An unknown area gives 404. "U" without "E" gives 403. "parametri" is refused even with
    /// execute when the user type is 0.
    /// </summary>
    [Theory]
    [InlineData("nessuna", "tipi", 0, "E", HttpStatusCode.NotFound)]
    [InlineData("progetti", "tipi-progetto", 0, "U", HttpStatusCode.Forbidden)]
    [InlineData("progetti", "parametri", 0, "E", HttpStatusCode.Forbidden)]   // a direct call is refused too
    public void Load_refuses_unknown_sections_missing_execute_and_reserved_parameters(string area, string section, int tipoUtente, string grants, HttpStatusCode status) =>
        Assert.Equal(status, Signed.Fails(() => Controller(tipoUtente, new() { [39] = grants }).Load(area, section)).Status);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Event_parameters_are_deleted_by_the_administrator_only(bool all)
    {
        // "D" is granted, yet event parameters still need the administrator type.
        var controller = Controller(0, new() { [16] = "ED" });
        Assert.Equal(HttpStatusCode.Forbidden, Signed.Fails(() =>
        {
            if (all) controller.DeleteAll("eventi", "parametri");
            else controller.Delete("eventi", "parametri", new OpzioniWrite(new Dictionary<string, JsonElement>()), default).GetAwaiter().GetResult();
        }).Status);
    }

    [Fact]
    public void Renaming_a_user_code_moves_the_login_and_answers_it()
    {
        var db = new FakeDb { Transactions = true }.Then(
            FakeDb.Rows("Name,SqlType,Nullable,Identity,HasDefault,MaxLength,Precision,Scale", ["ID_UTENTE", "int", false, false, false, 0, 10, 0], ["COD_UTENTE", "nvarchar", true, false, false, 50, 0, 0]),
            FakeDb.Rows("ID_UTENTE,COD_UTENTE", [4, "syr_rossi"]), FakeDb.Rows("AdminUserName,Prefix", ["sa", "syr"]), 0, -1, -1, 1);
        // Grants "EU" on module 1 authorise the AppMan user update.
        var controller = new OpzioniController(Http.Current(Http.Context(Http.Rossi), Signed.Grants(new() { [1] = "EU" })), new OpzioniRepository(db), null!, null!, null!);

        var result = controller.Update("appman", "utenti", new OpzioniWrite(new Dictionary<string, JsonElement>
            { ["ID_UTENTE"] = JsonSerializer.SerializeToElement(4), ["COD_UTENTE"] = JsonSerializer.SerializeToElement("syr_bianchi") }));

        // The rename answers the new code with a new password. The SQL drops the user under the
        // old code and creates a login under the new one with that same password.
        var login = Assert.IsType<AppManRenamedLogin>(Assert.IsType<OkObjectResult>(result).Value);
        Assert.Equal("syr_bianchi", login.UserCode);
        Assert.Contains(db.Log, l => l.Sql.Contains("DROP USER") && Equals(l.Args["oldCode"], "syr_rossi"));
        Assert.Contains(db.Log, l => l.Sql.Contains("CREATE LOGIN") && Equals(l.Args["code"], "syr_bianchi") && Equals(l.Args["pwd"], login.Password));
    }

    [Fact]
    public void A_new_user_keeps_the_templates_mail_notification_and_company_admin_options()
    {
        var db = new FakeDb { Transactions = true }.Then(FakeDb.Rows("AdminUserName,Prefix", ["sa", "syr"]), 0, 12, 1, 1, -1);
        var controller = new OpzioniController(Http.Current(Http.Context(Http.Rossi), Signed.Grants(new() { [1] = "EI" })), new OpzioniRepository(db), null!, null!, null!);

        // The three named flags are true, false and true, and the UPDATE stores them as "Y", "N"
        // and "Y".
        controller.CreateAppManUser(new AppManUserCreate("syr_verdi", "Verdi", 1, 0, true, false, false, 0, CompanyAdmin: true, true,
            false, EmailNotifications: false, Templates: true, false, false, "Tmp12345"));

        var (sql, args) = db.Log.Single(l => l.Sql.Contains("UPDATE NGT_UTENTI SET TIPO_UTENTE"));
        Assert.Contains("TEMPLATES=@templates", sql);
        Assert.Contains("EMAIL_NOTIFICATIONS=@emailNotifications", sql);
        Assert.Contains("IS_PROF_ADMIN=@companyAdmin", sql);
        Assert.Equal(("Y", "N", "Y"), (args["templates"], args["emailNotifications"], args["companyAdmin"]));
    }
}
