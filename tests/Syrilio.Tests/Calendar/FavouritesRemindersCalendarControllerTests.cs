/*
 * Runs the favourites, reminders, calendar close, note, move and message-notification controllers
 * against FakeDb. FakeDb is scripted through Then, and its Log keeps each statement with its bound
 * parameters. The tests check the HTTP outcome and also the SQL trail: how many statements ran,
 * which values were bound, and whether an UPDATE or INSERT happened. Stubs such as Usable and
 * Locked fix one permission layer, so the next layer's refusal can be told apart. The calendar
 * cases act as Rossi, user 5, on items owned by other users.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.AltreAnagrafiche;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Common;
using Syrilio.Messaggi;
using Syrilio.Preferiti;
using Syrilio.Promemoria;
using Syrilio.Tests.Support;
using Xunit;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Calendar;

// The favourites, reminders, calendar and message-notification controllers as Program.cs wires them,
// with the SQL answered by FakeDb.
public class FavouritesRemindersCalendarControllerTests
{
    /// <summary>
    /// The context carries Http.Rossi, so user 5 appears in the bound parameters below.
    /// </summary>
    static ControllerContext Ctx() => new() { HttpContext = Http.Context(Http.Rossi) };

    // ---- Favourites ----

    sealed class Usable(bool ok) : PreferitiAccess(null!, null!, null!, null!, null!)
    {
        /// <summary>
        /// Fixing CanUse to the flag lets the controller tests skip the lookups that the real
        /// PreferitiAccess makes in the module test below.
        /// </summary>
        public override bool CanUse(int kordApp, int objId) => ok;
        public override bool CanManageAziendali() => false;
    }

    [Fact]
    public void Favourite_of_a_record_reads_its_description_and_the_personal_entry()
    {
        // The first answer gives the record's two descriptive columns, the second the personal
        // favourite. The result keeps id 7 and its name, and joins a module label with V10 and
        // Vite.
        var db = new FakeDb().Then(FakeDb.Rows("P0,P1", ["V10", "Vite"]), FakeDb.Rows("ID,DESC2", [7, "Mia vite"]));
        var c = new PreferitiController(new PreferitiRepository(db), new Usable(true), As(4, "E"));
        Assert.Equal(new PreferitoRecord(7, "Mia vite", "Articoli V10 Vite"), c.ForRecord(4, 31));
        Assert.Equal(31, db.Log[0].Args["id"]);
    }

    [Theory]
    [InlineData("record", false, "404")]
    [InlineData("save", false, "404")]
    [InlineData("save", true, "nome")]        // usable, but a blank name
    [InlineData("apply", false, "objId")]     // one unusable addition refuses the whole change
    public void Favourites_refuse_unusable_records_and_blank_names(string call, bool usable, string outcome)
    {
        var c = new PreferitiController(new PreferitiRepository(new FakeDb()), new Usable(usable), As(4, "E"));
        Action act = call switch
        {
            "record" => () => c.ForRecord(4, 31),
            "save" => () => c.SaveRecord(new PreferitoSave(4, 31, " ")),
            _ => () => c.Apply(new PreferitiGestione(new PreferitiChanges([new PreferitoSave(4, 31, "x")], null, null), null)),
        };
        var e = Fails(act);
        // An unusable record is a 404 on both read and save. A blank name fails on nome. A single
        // unusable addition makes Apply fail on objId.
        if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, e.Status);
        else Assert.Equal(outcome, e.Field);
    }

    [Theory]
    [InlineData(3, 31, "E", 0)]     // not a favourite module: no lookup
    [InlineData(12, 0, "E", 0)]     // no object
    [InlineData(12, 31, "", 0)]     // no Execute on documents
    [InlineData(12, 31, "E", 1)]    // a revision that is not there
    public void A_favourite_is_usable_only_for_a_listed_module_with_execute(int kord, int objId, string grants, int queries)
    {
        // The only answer is an empty ID_DOCUMENTO table, so the last case's single lookup finds
        // nothing. The first three cases log no query, so their refusals come before the database.
        var db = new FakeDb().Then(FakeDb.Rows("ID_DOCUMENTO"));
        var access = new PreferitiAccess(As(kord, grants), null!, null!, null!, db);
        Assert.False(access.CanUse(kord, objId));
        Assert.Equal(queries, db.Log.Count);
    }

    // ---- Reminders of articles, other records and events ----

    static readonly object?[] Reminder = [40, new DateTime(2026, 12, 10), "Richiamare", 5, null, "Y"];
    /// <summary>
    /// The order matches Reminder: id 40, start date, description, inserting user 5, no closing
    /// date, outcome Y.
    /// </summary>
    const string ReminderCols = "ID_PROMEMORIA,DATA_INIZIO_PROMEMORIA,DESCR_PROMEMORIA,ID_UTENTE_INS,DATA_CHIUSURA,ESITO";

    [Fact]
    public void Article_reminders_need_execute_and_map_the_rows()
    {
        // With an empty grant string the list is refused with 403 before any answer is consumed.
        Outcome("403", () => new ArticoloPromemoriaController(new(new FakeDb()), null!, As(4, "")).List(9));
        var db = new FakeDb().Then(FakeDb.Rows(ReminderCols, Reminder));
        var p = Assert.Single(new ArticoloPromemoriaController(new(db), null!, As(4, "E")).List(9));
        // A null DATA_CHIUSURA maps to Aperto and Y maps to Positivo. Numero is the reminder id.
        Assert.Equal((40, "Richiamare", "Aperto", "Positivo", true), (p.Numero, p.Descrizione, p.Stato, p.Esito, p.CanEdit));
        Assert.Equal((4, 9), (db.Log[0].Args["kordApp"], db.Log[0].Args["idItem"]));
    }

    sealed class Locked() : AltreAnagraficheAccess(null!, null!)
    {
        /// <summary>
        /// EnsureCanOpen raises 404 and EnsureCanEdit raises 403, so the test status shows which
        /// record check was reached.
        /// </summary>
        public override CespiteAccessState EnsureCanOpen(int id) => throw ApiException.NotFound("x");
        public override CespiteAccessState EnsureCanEdit(int id) => throw ApiException.Forbidden("x");
    }

    [Theory]
    [InlineData("", "list", "403")]      // module Execute before the record
    [InlineData("E", "list", "404")]     // then the record
    [InlineData("EU", "create", "403")]  // writes ask the record's edit right
    public void Other_record_reminders_check_module_then_record(string grants, string call, string outcome)
    {
        // With no grants the module check gives 403 before Locked is asked. With E the list
        // reaches EnsureCanOpen and gets 404. With EU, create reaches EnsureCanEdit and gets 403.
        var c = new AltreAnagrafichePromemoriaController(new(new FakeDb()), null!, new Locked(), As(22, grants));
        Action act = call == "list" ? () => c.List(9) : () => c.Create(9, new PromemoriaForm(1, null, "x", "2026-12-10", null));
        if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, Fails(act).Status);
        else Outcome(outcome, act);
    }

    /// <summary>
    /// With E alone, creation is a 403. Adding U moves the failure to the blank description.
    /// </summary>
    [Theory]
    [InlineData("E", "403")]
    [InlineData("EU", "descrizione")]   // the form is validated before the write
    public void Event_reminder_creation_needs_update_and_a_description(string grants, string outcome) =>
        Outcome(outcome, () => new EventoPromemoriaController(new(new FakeDb()), new(new(new FakeDb())), As(14, grants))
            .Create(3, new PromemoriaForm(1, null, " ", "2026-12-10", null)));

    // ---- Calendar reminder close and note ----

    [Theory]
    [InlineData(null, "", "404")]
    [InlineData(22, "EU", "400")]            // a module the web does not handle
    [InlineData(5, "EU", "id")]              // already closed
    [InlineData(4, "E", "403")]              // no Update on the module
    public void Calendar_close_checks_row_module_state_and_update(int? kord, string grants, string outcome)
    {
        // The first answer is the reminder row. It is empty when kord is null. Otherwise it holds
        // module kord and record 9, a closing date only for kord 5, and user 5 as both inserter
        // and executor.
        var db = new FakeDb().Then(kord is null
            ? FakeDb.Rows("KORD_APP", [])
            : FakeDb.Rows("KORD_APP,ID_ITEM,DATA_CHIUSURA,ID_UTENTE_INS,ID_UTENTE_ESECUTORE",
                [kord, 9, kord == 5 ? new DateTime(2026, 12, 1) : null, 5, 5]));
        var c = new CalendarPromemoriaController(db, null!, null!, As(kord ?? 4, grants));
        // A missing row returns a plain NotFoundResult instead of throwing like the other
        // refusals. In every case, id 40 is bound in the first statement.
        if (outcome == "404") Assert.IsType<NotFoundResult>(c.Close(40, new(true, null)));
        else if (outcome == "400") Assert.Equal(HttpStatusCode.BadRequest, Fails(() => c.Close(40, new(true, null))).Status);
        else Outcome(outcome, () => c.Close(40, new(true, null)));
        Assert.Equal(40, db.Log[0].Args["id"]);
    }

    [Fact]
    public void Calendar_note_is_inserted_when_the_user_has_no_row()
    {
        // The first answer, 0, means the user has no note row yet, so the second statement is the
        // INSERT. The last answer is the row that Get reads back.
        var db = new FakeDb().Then(0, 1, FakeDb.Rows("NOTE_HTML", ["<p>x</p>"]));
        var c = new CalendarNoteController(db) { ControllerContext = Ctx() };
        Assert.IsType<NoContentResult>(c.Put(new CalendarNote("<p>x</p>")));
        Assert.StartsWith("INSERT", db.Log[1].Sql.Trim());
        Assert.Equal((5, "<p>x</p>"), (db.Log[1].Args["id"], db.Log[1].Args["html"]));
        Assert.Equal("<p>x</p>", Assert.IsType<CalendarNote>(Assert.IsType<OkObjectResult>(c.Get()).Value).Html);
    }

    // ---- Disposition popup ----

    [Fact]
    public void Disposition_popup_keeps_the_event_number_as_written()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_ATTIVITA,NRO_EVENTO", [40, "NC-2026/007"]));
        // The event number is text and comes back unchanged.
        Assert.Equal("NC-2026/007", new DisposizioneDettaglioRepository(db).Get(40)!.NroEvento);
    }

    // ---- Calendar moves ----

    [Theory]
    [InlineData("memo")]            // first recipient 7 not grantable, recipient 8 is
    [InlineData("prg-attivita")]    // another's activity, with the right on all project activities
    public void Move_passes_the_gate_its_card_offers(string kind)
    {
        var day = new DateTime(2026, 12, 10);
        // For the memo, the answers are the item (module 43, same-day start and end, owner 7), its
        // recipients 7 and 8, a view-and-close grant over 8, and one affected row. For the project
        // activity, the item row is followed by one affected row.
        var db = kind == "memo"
            ? new FakeDb { Transactions = true }.Then(
                FakeDb.Rows("KORD_APP,DATA_INIZIO_PROMEMORIA,DATA_FINE_PROMEMORIA,OWNER", [43, day, day, 7]),
                FakeDb.Rows("ID_UTENTE", [7], [8]), FakeDb.Rows("ID_ALTRO_UTENTE,VISUALIZZA,CHIUDE", [8, "Y", "Y"]), 1)
            : new FakeDb { Transactions = true }.Then(
                FakeDb.Rows("ID_PROGETTO,DATA_ATTIVITA,PROGRAMMATA,OWNER", [3, day, "Y", 7]), 1);
        var current = As(new Dictionary<int, string> { [43] = "U", [40] = "1" });
        var c = new CalendarWriteController(new CalendarMoveRepository(db), null!,
            new CalendarWriteAccess(new CalendarPrivilegesRepository(), db, current), current) { ControllerContext = Ctx() };
        // The etag is built from the same dates and flags as the scripted item row.
        var etag = kind == "memo" ? ImpegnoEtags.Memo(day, day, null, null) : ImpegnoEtags.PrgAttivita(day, null, null, "Y");
        // The move asks for 9:00 for 60 minutes. Success is a 204 whose last logged statement is
        // the UPDATE.
        Assert.IsType<NoContentResult>(c.Move(kind, 40, new MoveInput(day.AddHours(9), 60, etag)));
        Assert.StartsWith("UPDATE", db.Log[^1].Sql.Trim());
    }

    // Moves item 40 as Rossi (5), who holds no grant over other users' agendas; the item's OWNER is another user.
    static void MoveAsRossi(string outcome, string kind, string etag, int kord, string grants, System.Data.DataTable item, System.Data.DataTable others)
    {
        // After the item come an empty privilege table, so Rossi has no grant over any owner, then
        // the others table and two null answers.
        var db = new FakeDb { Transactions = true }.Then(item, FakeDb.Rows("ID_ALTRO_UTENTE,VISUALIZZA,CHIUDE"), others, null, null);
        var current = As(kord, grants);
        var c = new CalendarWriteController(new CalendarMoveRepository(db), null!,
            new CalendarWriteAccess(new CalendarPrivilegesRepository(), db, current), current) { ControllerContext = Ctx() };
        var input = new MoveInput(new DateTime(2026, 12, 10, 9, 0, 0), 60, etag);
        if (outcome == "403") Outcome(outcome, () => c.Move(kind, 40, input));
        else Assert.IsType<NoContentResult>(c.Move(kind, 40, input));
        // An UPDATE appears exactly when the move succeeds, so a 403 also means nothing was
        // written.
        Assert.Equal(outcome == "204", db.Log.Any(l => l.Sql.Trim().StartsWith("UPDATE")));
    }

    /// <summary>
    /// Event 3 has owners 7 and secondHolder. The move passes only when secondHolder is Rossi (5).
    /// </summary>
    [Theory]
    [InlineData(5, "204")]
    [InlineData(8, "403")]
    public void Any_holder_of_the_function_moves_its_disposition(int secondHolder, string outcome)
        => MoveAsRossi(outcome, "eventi-disp", ImpegnoEtags.EventiDisp(null, null, null, null), 14, "U",
            FakeDb.Rows("ID_EVENTO,OWNER", [3, 7], [3, secondHolder]), FakeDb.Rows("ID_UTENTE", [7], [secondHolder]));

    /// <summary>
    /// Owner 7's activity moves only when Rossi is the project responsible and holds U on module
    /// 38. E alone, or responsible 8, gives 403.
    /// </summary>
    [Theory]
    [InlineData(5, "U", "204")]
    [InlineData(5, "E", "403")]
    [InlineData(8, "U", "403")]
    public void The_project_responsible_moves_anothers_activity(int responsible, string grants, string outcome)
        => MoveAsRossi(outcome, "prg-attivita", ImpegnoEtags.PrgAttivita(null, null, null, "Y"), 38, grants,
            FakeDb.Rows("ID_PROGETTO,PROGRAMMATA,OWNER", [3, "Y", 7]), FakeDb.Rows("ID_RESPONSABILE", [responsible]));

    // ---- Message notifications ----

    static MessaggiRepository Messages(FakeDb db) => new(db, null!, null!, null!, null!, null!, null!);
    const string MessageCols = "IdMessaggio,IdMittente,Mittente,Oggetto,DataMessaggio";

    [Fact]
    public void Notification_feed_reads_the_options_then_messages_and_discussions()
    {
        // The options turn messages on with MAX_MESSAGES 1, turn discussions off and set a display
        // time of 9. Then come two message rows and one discussion row.
        var db = new FakeDb().Then(
            FakeDb.Rows("NOTIFY_MESSAGES,MAX_MESSAGES,NOTIFY_DISCUSSION,MAX_CLOSED_DISCUSSION,DISCUSSION_DISPLAY_TIME", ["Y", 1, "N", 20, 9]),
            FakeDb.Rows(MessageCols, [1, 2, "Bianchi", "Ordine", DateTime.Today], [2, 2, "Bianchi", "Fattura", DateTime.Today]),
            FakeDb.Rows(MessageCols, [3, 2, "Bianchi", "Riunione", DateTime.Today]));
        var c = new MessaggiController(As(10, "E"), Messages(db), null!, null!, null!, null!);
        var feed = c.Notifications();
        // Only the first message survives the limit of 1. Discussions stay empty because
        // NOTIFY_DISCUSSION is N. DisplaySeconds takes the display time.
        Assert.Equal(("Ordine", 0, 9), (feed.Messaggi.Single().Oggetto, feed.Discussioni.Count, feed.DisplaySeconds));
        Assert.All(db.Log, l => Assert.Equal(5, l.Args["userId"]));
    }

    [Theory]
    [InlineData("", new[] { 1 }, "403", 0)]
    [InlineData("E", new int[0], "204", 0)]     // nothing to acknowledge: no write
    [InlineData("E", new[] { 4, 4, 6 }, "204", 1)]
    public void Acknowledging_notifications_needs_execute_and_writes_the_distinct_ids(string grants, int[] ids, string outcome, int writes)
    {
        var db = new FakeDb().Then(2);
        var c = new MessaggiController(As(10, grants), Messages(db), null!, null!, null!, null!);
        if (outcome == "403") Outcome(outcome, () => c.AcknowledgeNotifications(new(ids)));
        else Assert.IsType<NoContentResult>(c.AcknowledgeNotifications(new(ids)));
        // No grants means a 403 with no statement. An empty id list writes nothing. Otherwise one
        // statement runs.
        Assert.Equal(writes, db.Log.Count);
        // The ids 4, 4, 6 are reduced to the distinct values and bound as the numbered parameters
        // ids1 and ids2.
        if (writes == 1) Assert.Equal((5, 4, 6), (db.Log[0].Args["userId"], db.Log[0].Args["ids1"], db.Log[0].Args["ids2"]));
    }

    // ---- Commitments gathered from a source ----

    [Fact]
    public void Commitments_come_from_the_sources_decorated_and_ordered_by_start()
    {
        const string memo = "ID_PROMEMORIA,DESCR_PROMEMORIA,DATA_INIZIO_PROMEMORIA,DATA_FINE_PROMEMORIA,ID_UTENTE_INS,ID_UTENTE_ESECUTORE";
        // The answers are a view-and-close grant over user 7, the name Memo for kord 43, two memos
        // for user 7 out of date order, and their recipients.
        var db = new FakeDb().Then(
            FakeDb.Rows("ID_ALTRO_UTENTE,VISUALIZZA,CHIUDE", [7, "Y", "Y"]),
            FakeDb.Rows("KORD_APP,DESCR_APPLICAZIONE", [43, "Memo"]),
            FakeDb.Rows(memo, [40, "Riunione", new DateTime(2026, 12, 10, 9, 0, 0), new DateTime(2026, 12, 10, 10, 0, 0), 5, 7],
                              [41, "Visita", new DateTime(2026, 12, 9, 9, 0, 0), new DateTime(2026, 12, 9, 10, 0, 0), 5, 7]),
            FakeDb.Rows("ID_PROMEMORIA,ID_UTENTE,DESCR_UTENTE", [40, 7, "Verdi "], [40, 8, "Bianchi"], [41, 7, "Verdi"]));
        var service = new ImpegniService([new MemosSource(CalendarPalette.FromRow(new Dictionary<string, object?>()))], db,
            new CalendarPrivilegesRepository(), new ModuleNameRepository(), new EventoPreviewRepository());

        // The call covers December 2026 with visible user 7, default options for caller 5 and
        // every module right granted. Only user 7 is nameable.
        var items = service.Impegni(new DateTime(2026, 12, 1), new DateTime(2027, 1, 1), [7], CalendarOptions.DefaultFor(5), 5,
            _ => true, nameableUsers: new HashSet<int> { 7 });

        // Visita on the 9th comes first even though its row came second.
        Assert.Equal(["Visita", "Riunione"], items.Select(i => i.Title));
        var riunione = items[1];
        // ResourceId is executor 7, Origin is the module name read for kord 43, and the grant over
        // 7 allows Move.
        Assert.Equal(("memo", "Memo", 7, true), (riunione.SourceKind, riunione.Origin, riunione.ResourceId, riunione.Can.Move));
        // Verdi is trimmed. Bianchi is dropped because only user 7 is nameable.
        Assert.Equal(["Verdi"], riunione.MemoRecipientNames);
        // The caller is bound as me. The visible users become numbered parameters such as users1.
        Assert.Equal((5, 7), (db.Log[0].Args["me"], db.Log[2].Args["users1"]));
    }

    [Fact]
    public void The_events_responsible_may_close_a_disposition_of_another()
    {
        // There are no privilege rows, module 14 is named Eventi, and one disposition has executor
        // 7 and responsible 5.
        var db = new FakeDb().Then(FakeDb.Rows("ID_ALTRO_UTENTE"), FakeDb.Rows("KORD_APP,DESCR_APPLICAZIONE", [14, "Eventi"]),
            FakeDb.Rows("ID_ATTIVITA,ID_EVENTO,DATA_PREVISTA,ID_UTENTE_ESECUTORE,ID_UTENTE_RESP", [40, 3, new DateTime(2026, 12, 10), 7, 5]),
            null, null, null);
        var service = new ImpegniService([new EventiDisposizioniSource(CalendarPalette.FromRow(new Dictionary<string, object?>()))], db,
            new CalendarPrivilegesRepository(), new ModuleNameRepository(), new EventoPreviewRepository());
        var item = Assert.Single(service.Impegni(new DateTime(2026, 12, 1), new DateTime(2027, 1, 1), [7], CalendarOptions.DefaultFor(5), 5, _ => true));
        // Rossi may close the disposition as the responsible. Move stays false because Rossi has
        // no grant over executor 7.
        Assert.Equal((7, true, false), (item.ResourceId, item.Can.Close, item.Can.Move));
    }
}
