/*
 * Covers the function and member controllers built over a FakeDb and signed in as user 6. Updates
 * are refused by form checks, a stale snapshot or a template before any UPDATE runs, and a null
 * colour and team are replaced by new values. References are mapped in both directions, members
 * are listed, and member changes are refused before any INSERT.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Syrilio.Funzioni;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Funzioni;

public class FunzioniJobsTests
{
    /// <summary>
    /// These are the values of the editable columns, in the order of
    /// FunzioneWriteRepository.Editable.
    /// </summary>
    static readonly object?[] Stored = ["F1", "Funzione", "Y", 1, 0, 1, "N", null];
    /// <summary>
    /// Pairing each Editable column with its stored value gives the hash a client holds when its
    /// copy is current.
    /// </summary>
    static readonly string StoredHash = FunzioneSnapshot.Hash(FunzioneWriteRepository.Editable.Zip(Stored).ToDictionary(p => p.First, p => p.Second));

    static FunzioneController Funzioni(FakeDb db, string grants = "EIUD") =>
        new(new FunzioneRepository(db), new FunzioneWriteService(new FunzioneWriteRepository(db, null!)), Signed.As(6, grants));

    [Theory]
    [InlineData(" ", null, 0, "cod")]             // validation before any query
    [InlineData("F1", "stale", 0, "409")]         // someone saved meanwhile
    [InlineData("F2", "ok", 1, "cod")]            // a function from a template keeps its code
    public void Update_checks_the_form_the_snapshot_and_the_template_before_writing(string cod, string? hash, int fromTemplate, string outcome)
    {
        // The stored row answers the snapshot read, and the scalar after it decides the template
        // case, where 1 means from a template.
        var db = new FakeDb().Then(FakeDb.Rows(string.Join(",", FunzioneWriteRepository.Editable), Stored), fromTemplate);
        // "ok" becomes the current hash, so for F2 only the template rule can refuse; "stale"
        // matches nothing.
        var form = new FunzioneForm { Cod = cod, Descr = "Funzione", SnapshotHash = hash == "ok" ? StoredHash : hash };
        var e = Signed.Fails(() => Funzioni(db).Update(4, form));
        if (outcome == "409") Assert.Equal(HttpStatusCode.Conflict, e.Status);
        else Assert.Equal(outcome, e.Field);
        // Whatever the refusal, no UPDATE statement reaches the log.
        Assert.DoesNotContain(db.Log, l => l.Sql.TrimStart().StartsWith("UPDATE"));
    }

    [Fact]
    public void A_function_stored_without_colour_and_team_takes_new_ones_over_its_detail()
    {
        // Colour and team sit in the fourth and sixth places and are null here, unlike the 1 and 1
        // in Stored.
        object?[] stored = ["F1", "Funzione", "Y", null, 0, null, "Y", null];
        var row = () => FakeDb.Rows(string.Join(",", FunzioneWriteRepository.Editable), stored);
        // The same row is queued twice, once for the detail read and once for the update, followed
        // by two scalar results.
        var db = new FakeDb { Transactions = true }.Then(row(), row(), 1, 1);
        var detail = new FunzioneRepository(db).FindById(4)!;
        var loaded = new FunzioneForm { Cod = detail.Cod, Descr = detail.Descr, Colore = detail.Colore, Team = detail.Team };
        // Loaded keeps the null colour and team as read, while the sent form carries 255 and 2,
        // and the UPDATE receives the new values.
        Funzioni(db).Update(4, loaded with { Colore = 255, Team = 2, Loaded = loaded });
        var update = db.Log.Single(l => l.Sql.StartsWith("UPDATE MSQ_FUNZIONI")).Args;
        Assert.Equal((255, 2), ((int)update["colore"]!, (int)update["team"]!));
    }

    [Fact]
    public void References_answer_both_directions_mapped_from_their_rows()
    {
        // The first row set answers the outgoing references and the second the incoming ones.
        var db = new FakeDb().Then(FakeDb.Rows("RC_TYPE,KORD_ID,REF_NAME,REFERENCE_VALUE,CONTATTO_NAME", ["REFERENCE", 5, "Cliente", "Ditta Srl", ""]),
            FakeDb.Rows("RC_TYPE,KORD_ID,REF_NAME,REFERENCE_VALUE,CONTATTO_NAME", [null, 14, "Evento", null, null]));
        var ok = Assert.IsType<OkObjectResult>(new FunzioneRiferimentiController(new FunzioneRiferimentiRepository(db), Signed.As(6, "E")).Riferimenti(4)).Value!;
        // The result is an anonymous object, so its two lists are read by property name.
        var outgoing = (IReadOnlyList<FunzioneRiferimento>)ok.GetType().GetProperty("impattiOn")!.GetValue(ok)!;
        var incoming = (IReadOnlyList<FunzioneRiferimento>)ok.GetType().GetProperty("puntiControllo")!.GetValue(ok)!;
        Assert.Equal(new FunzioneRiferimento("REFERENCE", "Cliente", 5, "Ditta Srl", ""), outgoing.Single());
        // A null RC_TYPE becomes an empty string, while a null value and contact stay null.
        Assert.Equal(new FunzioneRiferimento("", "Evento", 14, null, null), incoming.Single());
    }

    static MembriController Membri(FakeDb db) => new(new MembriRepository(db), new MembriWriteService(new MembriWriteRepository(db)), Signed.As(6, "EU"));

    [Fact]
    public void Members_are_listed_with_their_state_and_user()
    {
        var db = new FakeDb().Then(FakeDb.Rows("ID_DIPENDENTE,ID_FUNZIONE,DIPENDENTE,STATO,DESCR_TIPO_ANAGR,PRIORITY_MEMBER,IS_USER,ID_UTENTE",
            [3, 4, "Rossi Mario", "2 ", "Interno", "Y", "N", null]));
        // STATO "2 " is trimmed to "2" and shown as Cessato, and PRIORITY_MEMBER Y and IS_USER N
        // become true and false.
        Assert.Equal(new Membro(3, 4, "Rossi Mario", "Interno", "2", "Cessato", true, false, null), Membri(db).List(4).Single());
    }

    [Theory]
    [InlineData("add-priority", "priorityMember")]   // the employee has no active user
    [InlineData("set-priority", "404")]              // not a member: nothing committed
    [InlineData("remove", "404")]
    public void Member_changes_refuse_a_priority_member_without_active_user_and_an_absent_member(string action, string outcome)
    {
        // For adding a priority member, the empty row set means no active user is found. The other
        // cases clear the queue, script their own results and end with the 0 that leads to
        // NotFound.
        var db = new FakeDb { Transactions = true }.Then(FakeDb.Rows("X"), 2, 0);
        var membri = Membri(db);
        Action call = action switch
        {
            "add-priority" => () => membri.Add(4, new MembroForm(3, true)),
            "set-priority" => () => { db.Results.Clear(); db.Then(FakeDb.Rows("X", [1]), 2, 0); membri.SetPriority(4, 3, new MembroPriorityForm(true)); },
            _ => () => { db.Results.Clear(); db.Then(0); membri.Remove(4, 3); },
        };
        var e = Signed.Fails(call);
        if (outcome == "404") Assert.Equal(HttpStatusCode.NotFound, e.Status); else Assert.Equal(outcome, e.Field);
        // No case inserts anything.
        Assert.DoesNotContain(db.Log, l => l.Sql.Contains("INSERT"));
    }
}
