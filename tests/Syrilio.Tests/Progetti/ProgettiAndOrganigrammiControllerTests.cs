/*
 * Drives the project, cost, registration and organisation-chart controllers against FakeDb,
 * checking the HTTP outcome, validation field or returned value of each call along with the
 * arguments of the logged SQL. The answers given to FakeDb.Then are used in the order the
 * controllers query, so the Log indices in the asserts count on that order: the open check comes
 * first, then the responsabile lookup, then the work itself. The grant strings follow the case
 * comments: letters after E add Update, Insert or Delete, and digits add Pers levels.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;
using Syrilio.Organigrammi;
using Syrilio.Progetti;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Progetti;

// Project and organisation-chart controllers as Program.cs wires them: access and edit gates over
// ProgettiRepository, the SQL answered by FakeDb.
public class ProgettiAndOrganigrammiControllerTests
{
    /// <summary>
    /// The photo bytes, which the Get endpoint is expected to report as image/png.
    /// </summary>
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2];

    // The caller (user 5) may open the project and is its responsabile.
    static readonly object[] Opens = [FakeDb.Rows("CAN_OPEN", [1])];
    /// <summary>
    /// Passing 5, the calling user, makes the caller the project's responsabile.
    /// </summary>
    static object Responsabile(int id) => FakeDb.Rows("ID_RESPONSABILE", [id]);
    /// <summary>
    /// Answers the interface query with both columns zero.
    /// </summary>
    static readonly object NoInterface = FakeDb.Rows("INTERFACCIA,INTERFACE_ADMIN", [0, 0]);

    /// <summary>
    /// All three share one FakeDb and CurrentUser, so the access and gate checks consume the same
    /// queue of answers as the repository.
    /// </summary>
    static (ProgettiRepository Repo, ProgettiAccess Access, ProgettiEditGate Gate) Gates(FakeDb db, CurrentUser current)
    {
        var repo = new ProgettiRepository(db, null!);
        var access = new ProgettiAccess(repo, current);
        return (repo, access, new ProgettiEditGate(repo, access, current));
    }

    /// <summary>
    /// Builds a cost photo controller for module 38 with the given grants and the test caller's
    /// HTTP context.
    /// </summary>
    static ProgettoCostoFotoController Foto(FakeDb db, string grants)
    {
        var current = As(38, grants);
        var (_, access, gate) = Gates(db, current);
        return new(new CostiWriteRepository(db), access, gate, current) { ControllerContext = new() { HttpContext = Http.Context(Http.Rossi) } };
    }

    [Fact]
    public void A_cost_photo_is_read_for_the_responsabile_with_its_sniffed_type()
    {
        var db = new FakeDb().Then([.. Opens, Responsabile(5), FakeDb.Rows("FOTO", [Png])]);
        var file = Assert.IsType<FileContentResult>(Foto(db, "E").Get(3, 11));
        Assert.Equal("image/png", file.ContentType);
        // The third query reads the photo, and tutte is 1 because the caller is the responsabile.
        Assert.Equal((3, 11, 5, 1), (db.Log[2].Args["idProgetto"], db.Log[2].Args["idCosto"], db.Log[2].Args["idUtente"], db.Log[2].Args["tutte"]));
    }

    /// <summary>
    /// A form file of the given length, filled with zero bytes.
    /// </summary>
    static IFormFile File(int length) => new FormFile(new MemoryStream(new byte[length]), 0, length, "file", "foto.png");

    [Theory]
    [InlineData("E", 10, 1, "403")]                  // no Update
    [InlineData("EU", 0, 1, "file")]                 // an empty file
    [InlineData("EU", 8 * 1024 * 1024 + 1, 1, "file")]
    [InlineData("EU", 10, 0, "404")]                 // no such cost in the project
    [InlineData("EU", 10, 1, "204")]
    public void A_cost_photo_upload_needs_the_edit_right_and_a_file_within_8_mb(string grants, int length, int updated, string outcome)
    {
        // The last answer is the number of rows the photo update touches; 0 means the cost is not
        // in the project.
        var db = new FakeDb().Then([.. Opens, Responsabile(5), NoInterface, updated]);
        Action upload = () => Foto(db, grants).Upload(3, 11, File(length));
        // The update is the fourth logged command and carries the whole upload; the limit is 8 MB,
        // so a file one byte over fails on the file field.
        if (outcome == "204") { upload(); Assert.Equal(length, ((byte[])db.Log[3].Args["data"]!).Length); }
        else if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, Fails(upload).Status);
        else Outcome(outcome, upload);
    }

    // ---- Project registers: costs of a project, and the day's registrations ----

    [Theory]
    [InlineData(5, "", 1)]     // the responsabile sees every cost
    [InlineData(9, "", 0)]     // others only their own...
    [InlineData(9, "3", 1)]    // ...unless they hold Registro progetti Pers3
    public void Project_costs_are_all_shown_to_the_responsabile_or_with_pers3(int responsabile, string regGrants, int tutte)
    {
        // Module 38 gets E so the project can be opened, and module 40 gets the case's register
        // grants.
        var current = Http.Current(Http.Context(Http.Rossi), Grants(new() { [38] = "E", [40] = regGrants }));
        var db = new FakeDb().Then([.. Opens, Responsabile(responsabile),
            FakeDb.Rows("ID_COSTO,DESCR_COSTO,QTA,PREZZO,IMG_STATUS", [11, "Viaggio", 2m, 30m, 1])]);
        var (repo, access, gate) = Gates(db, current);
        var costo = Assert.Single(new ProgettiRegistriController(repo, access, gate, current, null!, null!, null!).Costi(3));
        // Importo is QTA times PREZZO, 2 × 30 = 60, and IMG_STATUS 1 gives HasFoto.
        Assert.Equal((11, "Viaggio", 60m, true), (costo.IdCosto, costo.DescrCosto, costo.Importo, costo.HasFoto));
        Assert.Equal(tutte, db.Log[2].Args["tutte"]);
    }

    static RegistrazioniProgettiController Registrazioni(FakeDb db, string grants)
    {
        // Registrations run under module 40, and the cost write service writes through the same
        // FakeDb.
        var current = As(40, grants);
        var (repo, access, _) = Gates(db, current);
        return new(new RegistrazioniProgettiRepository(db), repo, access, current, null!, null!,
            new CostiWriteService(new CostiWriteRepository(db)), null!, null!);
    }

    /// <summary>
    /// The cost date carries a time of day so the insert assert can check that only the date is
    /// stored.
    /// </summary>
    static readonly ProgettoCostoForm Viaggio = new(2, new DateTime(2026, 12, 10, 15, 0, 0), "Viaggio", "KM", 120m, 0.4m, 0, 0, 6);

    [Theory]
    [InlineData(0, 1, 0, null)]
    [InlineData(1, 1, 0, "idArticolo")]    // the cost type asks for an article
    [InlineData(0, 0, 0, "idFase")]        // a phase of another project
    [InlineData(0, 1, 7, null)]          // a zero article is stored as NULL, another as given
    public void A_registered_cost_is_checked_against_its_type_and_phase_then_stored(int needsArticolo, int faseOk, int articolo, string? field)
    {
        // Answers in order: the open check, the new id 31, whether the cost type needs an article,
        // whether the phase belongs to the project, and then the insert count.
        var db = new FakeDb { Transactions = true }.Then([.. Opens, 31, needsArticolo, faseOk, 1]);
        var call = () => Registrazioni(db, "EI").CreateCosto(new RegCostoCreate(3, Viaggio with { IdArticolo = articolo }));
        // A refused case stops at its field error and does not check any insert.
        if (field is not null) { Outcome(field, () => call()); return; }
        Assert.Equal("{ id = 31 }", Assert.IsType<OkObjectResult>(call()).Value!.ToString());
        var insert = db.Log[^1].Args;
        // The time is dropped from the date, idDip is null, idUtente is the caller (5), and
        // article 0 becomes null.
        Assert.Equal((31, 3, new DateTime(2026, 12, 10), "KM", articolo == 0 ? null : articolo, null, 6, 5),
            (insert["id"], insert["idProgetto"], insert["data"], insert["codUm"], insert["idArticolo"], insert["idDip"], insert["idFase"], insert["idUtente"]));
    }

    [Fact]
    public void The_day_activities_are_read_for_the_day_and_all_users_with_pers1()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_ATTIVITA,ID_PROGETTO,COD_PROGETTO,ORE,COSTO_ORARIO", [7, 3, "P03", 7.5m, 40m]));
        var a = Assert.Single(Registrazioni(db, "E1").Attivita("2026-12-10"));
        // Importo is ORE × COSTO_ORARIO, that is 7.5 × 40 = 300.
        Assert.Equal((3, "P03", 300m), (a.IdProgetto, a.CodProgetto, a.Attivita.Importo));
        // The day string becomes a date, and grant 1 sets tutte to 1, so the activities of every
        // user are read.
        Assert.Equal((new DateTime(2026, 12, 10), 5, 1), (db.Log[0].Args["data"], db.Log[0].Args["idUtente"], db.Log[0].Args["tutte"]));
    }

    [Fact]
    public void The_day_reminders_are_read_for_the_progetti_module_and_the_day()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_PROMEMORIA,ID_PROGETTO,COD_PROGETTO", [4, 3, "P03"]));
        var p = Assert.Single(Registrazioni(db, "E2").Promemoria("2026-12-10"));
        Assert.Equal((3, "P03", 4), (p.IdProgetto, p.CodProgetto, p.Promemoria.Numero));
        // The controller is built for module 40, yet the reminder query asks for module 38.
        Assert.Equal((38, new DateTime(2026, 12, 10), 1), (db.Log[0].Args["kordApp"], db.Log[0].Args["data"], db.Log[0].Args["tutte"]));
    }

    [Theory]
    [InlineData("", "list", "403")]
    [InlineData("E", "list", "data")]            // only yyyy-MM-dd
    [InlineData("EU", "modify", "403")]          // mass changes are for Pers1
    [InlineData("EU1", "modify", "idAttivita")]  // at least two activities
    [InlineData("EI1", "duplicate", "idAttivita")]
    public void Registrations_check_the_right_the_day_and_the_selection(string grants, string call, string outcome)
    {
        var c = Registrazioni(new FakeDb(), grants);
        // The list case passes a date that is not yyyy-MM-dd, the modify case names a single
        // activity, and the duplicate case names none.
        Action act = call switch
        {
            "list" => () => c.Attivita("10/12/2026"),
            "modify" => () => c.ModificaMassiva(new RegAttivitaMassModify([7], new AttivitaMassTemplate())),
            _ => () => c.DuplicaMassiva(new RegAttivitaMassDuplicate([], "2026-12-10", "2026-12-11", false, false)),
        };
        Outcome(outcome, act);
    }

    // ---- Project detail ----

    [Fact]
    public void Project_detail_fills_the_caller_flags()
    {
        // Answers in order: the open check, the project row, the interface check, and then
        // responsabile 5, who is the caller.
        var db = new FakeDb().Then([.. Opens, FakeDb.Rows("ID_PROGETTO,COD_PROGETTO,DESCR_PROGETTO,ID_RESPONSABILE", [3, "P03", "Sede", 5]),
            NoInterface, Responsabile(5)]);
        var current = As(38, "EUD");
        var (repo, access, gate) = Gates(db, current);
        var c = new ProgettiController(repo, null!, null!, null!, access, current, gate, null!, null!, null!, null!, null!, null!, null!);
        var d = c.Detail(3).Value!;
        // With EUD, and as the responsabile, the caller may edit, but CanDelete stays false
        // without Pers3 and ricavi stay hidden.
        Assert.Equal(("P03", true, false, false), (d.Cod, d.CanEdit, d.CanDelete, d.CanViewRicavi));
    }

    [Theory]
    [InlineData(null, "404")]
    [InlineData(0, "403")]
    public void A_project_that_is_missing_or_closed_to_the_caller_is_refused(int? canOpen, string outcome)
    {
        // No CAN_OPEN row means the project is missing (404); a row with 0 means it exists but the
        // caller may not open it (403).
        var db = new FakeDb().Then(canOpen is null ? FakeDb.Rows("CAN_OPEN") : FakeDb.Rows("CAN_OPEN", [canOpen]));
        var current = As(38, "E");
        var (repo, access, gate) = Gates(db, current);
        var e = Fails(() => new ProgettiController(repo, null!, null!, null!, access, current, gate, null!, null!, null!, null!, null!, null!, null!).Detail(3));
        Assert.Equal(outcome, ((int)e.Status).ToString());
        // The open check is the first query, and it names the project and the caller.
        Assert.Equal((3, 5), (db.Log[0].Args["id"], db.Log[0].Args["idUtente"]));
    }

    // ---- Organisation charts ----

    static OrganigrammaGraficoController Grafico(FakeDb db, string grants) =>
        new(new OrganigrammaRepository(db), new OrganigrammaWriteService(new OrganigrammaWriteRepository(db), new OrganigrammaRepository(db)), As(8, grants));

    /// <summary>
    /// Chart nodes as id and parent pairs: 20 is the root, 21 its child and 22 its grandchild.
    /// </summary>
    static readonly object Pairs = FakeDb.Rows("Id,IdPadre", [20, null], [21, 20], [22, 21]);

    [Fact]
    public void A_node_moves_under_another_node_of_its_chart()
    {
        // The first row answers for the node being moved and the second for its new parent; then
        // come the pairs for the cycle check and finally the update count.
        var db = new FakeDb().Then(FakeDb.Rows("IdOrganigramma,IdPadre,HasChildren", [1, 20, 0]),
            FakeDb.Rows("IdOrganigramma,IdPadre,HasChildren", [1, null, 1]), Pairs, 1);
        Assert.IsType<NoContentResult>(Grafico(db, "EU").MoveNodo(1, 22, new OrganigrammaParentForm(20)));
        // The fourth command is the update, which sets node 22's parent to 20.
        Assert.Equal((22, 20), (db.Log[3].Args["id"], db.Log[3].Args["idPadre"]));
    }

    [Theory]
    [InlineData("E", 2, 21, "403")]
    [InlineData("EU", 2, 21, "404")]          // a node of another chart
    [InlineData("EU", 1, 22, "VALIDATION")]   // under its own descendant
    public void Moving_a_node_needs_update_a_node_of_the_chart_and_no_cycle(string grants, int chart, int parent, string outcome)
    {
        // Node 20 belongs to the chart given by the case, while the call says chart 1, so chart 2
        // makes it another chart's node.
        var db = new FakeDb().Then(FakeDb.Rows("IdOrganigramma,IdPadre,HasChildren", [chart, null, 1]),
            FakeDb.Rows("IdOrganigramma,IdPadre,HasChildren", [1, 21, 0]), Pairs);
        // Moving 20 under 22 forms a cycle, because walking up the pairs from 22 passes 21 and
        // reaches 20.
        var e = Fails(() => Grafico(db, grants).MoveNodo(1, 20, new OrganigrammaParentForm(parent)));
        // Validation failures are matched on the error code and the others on the status.
        Assert.Equal(outcome, outcome == "VALIDATION" ? e.Code : ((int)e.Status).ToString());
    }

    [Theory]
    [InlineData("add", "idFunzione")]         // a function that is not addable
    [InlineData("props", "isAssistant")]      // a root node cannot be an assistant
    public void Node_changes_are_validated_against_the_chart(string call, string field)
    {
        // For the props case the node row is a root with no parent, which is what rules out
        // isAssistant.
        var db = new FakeDb().Then(call == "add" ? 1 : FakeDb.Rows("IdOrganigramma,IdPadre,HasChildren", [1, null, 0]), 0);
        var c = Grafico(db, "EU");
        Outcome(field, call == "add" ? () => c.AddNodo(1, new AddNodoForm(30, null)) : () => c.UpdateNodo(1, 20, new NodoPropsForm(null, true)));
    }

    [Theory]
    [InlineData("E", "Vendite", null, "403")]
    [InlineData("EI", " ", null, "descr")]
    [InlineData("EI", "Vendite", 4, "idPadre")]   // a parent chart that does not exist
    public void A_new_chart_needs_insert_a_description_and_an_existing_parent(string grants, string descr, int? padre, string outcome)
    {
        // The single queued answer, 0, reaches the parent check, so parent 4 is reported as
        // missing.
        var db = new FakeDb().Then(0);
        var c = new OrganigrammaController(new OrganigrammaRepository(db),
            new OrganigrammaWriteService(new OrganigrammaWriteRepository(db), new OrganigrammaRepository(db)), As(8, grants));
        Outcome(outcome, () => c.Create(new OrganigrammaCreateForm(descr, padre)));
    }

    static ProgettiController Progetti(FakeDb db, string grants)
    {
        var current = As(38, grants);
        var (repo, access, gate) = Gates(db, current);
        // A projects controller for module 38 whose write service and delete repository share the
        // FakeDb.
        return new(repo, null!, null!, null!, access, current, gate,
            new ProgettiWriteService(db, null!, new ProgettoDeleteRepository(db)), null!, null!, null!, null!, null!, null!);
    }

    [Theory]
    [InlineData("interfacce")]
    [InlineData("contatti")]
    public void Interface_contacts_are_named_from_cognome_and_nome(string call)
    {
        var row = FakeDb.Rows("ID_INTERF,ID_CONTATTO,CONTATTO", [1, 7, "Bianchi Anna"]);
        // Interfacce first checks that the project can be opened, while Contatti queries directly.
        var db = new FakeDb().Then(call == "interfacce" ? [.. Opens, row] : [row]);
        var c = Progetti(db, "E");
        Assert.Equal("Bianchi Anna", call == "interfacce" ? c.Interfacce(3).Single().Contatto : c.Contatti(9).Single().Descr);
        // The contact name is built in SQL from COGNOME, a space and NOME, with each null turned
        // into an empty string.
        Assert.Contains("COGNOME,'') + ' ' + ISNULL(", db.Log[^1].Sql);
        Assert.Contains("NOME,'')) AS CONTATTO", db.Log[^1].Sql);
    }

    [Fact]
    public void The_responsabili_lookup_reads_department_and_company()
    {
        // Lookups runs a series of queries; only the third, the responsabili lookup, gets a row,
        // and the rest get null.
        var db = new FakeDb().Then(null, null, FakeDb.Rows("ID_UTENTE,DESCR_UTENTE,DESCR_REPARTO,DESCRIPTION", [5, "Rossi", "Tecnico", "Sede"]),
            null, null, null, null, null, null, null, null, null);
        Assert.Equal(new ResponsabileLookup(5, "Rossi", "Tecnico", "Sede"), Assert.Single(Progetti(db, "E").Lookups().Responsabili));
        Assert.Contains("NR.DESCR_REPARTO, PC.DESCRIPTION", db.Log[2].Sql);
    }

    [Theory]
    [InlineData(0, 1, false, "Non è possibile eliminare un progetto con figli!")]
    [InlineData(0, 0, true, null)]
    public void The_delete_precheck_runs_for_the_pers3_responsabile_and_names_the_block(int links, int children, bool ok, string? error)
    {
        // After the open and responsabile checks come a 1, then the link count and the child count
        // that the precheck reads.
        var db = new FakeDb().Then([.. Opens, Responsabile(5), 1, links, children]);
        var result = Assert.IsType<OkObjectResult>(Progetti(db, "ED3").EliminaPrecheck(3)).Value!;
        // The result is an anonymous object, so its ToString shows ok and error; a project with
        // children is blocked with the message in the case.
        Assert.Equal($"{{ ok = {ok}, error = {error} }}", result.ToString());
        Assert.Equal(3, db.Log[3].Args["id"]);
    }

    [Theory]
    [InlineData("create", "EI", "403")]        // Insert without the Progetti administration
    [InlineData("duplicate", "EI3", "403")]    // not the responsabile
    [InlineData("duplicate", "EI3", "form")]   // the responsabile, but no copy form
    [InlineData("delete", "ED", "403")]        // the responsabile without Pers3
    public void Project_writes_check_insert_admin_responsabile_and_pers(string call, string grants, string outcome)
    {
        // The caller is user 5, so responsabile 9 means someone else leads the project.
        var responsabile = outcome == "form" || call == "delete" ? 5 : 9;
        // Only the delete case is answered the open check first.
        var db = new FakeDb().Then(call == "delete" ? [.. Opens, Responsabile(5)] : [Responsabile(responsabile)]);
        var c = Progetti(db, grants);
        Action act = call switch
        {
            "create" => () => c.Create(null!),
            "duplicate" => () => c.Duplica(3, new ProgettoDuplicaBozzaInput(null!, null)),
            _ => () => c.Delete(3),
        };
        Outcome(outcome, act);
    }
}
