/*
 * Tests the private persons module on Kord 46. Create needs the insert grant and a type whose
 * flags are read from the database. An insert takes its id from a sequence. An update is guarded
 * by the values read and gives Conflict when no row is updated. The tests also cover the form
 * rules, request validation without a code, the custom-data draft, photo upload, and the grants on
 * links and reminders. Outcomes go through Signed.Outcome, and inserted or updated values are read
 * back from db.Log.
 */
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
    /// <summary>
    /// Grants are keyed by this Kord, so every controller here checks privileges against it.
    /// </summary>
    const int Kord = 46;
    static PrivatiController Controller(string grants) =>
        new(new PrivatoRepository(new FakeDb()), new PrivatoWriteService(new PrivatoWriteRepository(new FakeDb())), As(Kord, grants));

    /// <summary>
    /// "EUD" is refused for lacking I. A null type fails on idTipoAnagr. Type 3 reaches the
    /// database to read the type's flags.
    /// </summary>
    [Theory]
    [InlineData("EUD", 3, "403")]
    [InlineData("EI", null, "idTipoAnagr")]
    [InlineData("EI", 3, "sql")]   // the type's flags come from the database, never from the form
    public void Create_needs_insert_then_a_type(string grants, int? tipo, string outcome) =>
        Outcome(outcome, () => Controller(grants).Create(new PrivatoForm { IdTipoAnagr = tipo, Cognome = "Bianchi", Nome = "Anna" }));

    [Fact]
    public void A_valid_person_is_inserted_with_a_sequence_id_and_its_birth_date()
    {
        // In order, the answers are the type flags, the sequence value 40, and two row counts of 1
        // for the writes. Transactions are allowed so the insert can run inside one.
        var db = new FakeDb { Transactions = true }.Then(Table([new Dictionary<string, object?> { ["STATO_ATTIVO"] = "Y", ["MATRICOLA"] = "N" }]), 40, 1, 1);
        var c = new PrivatiController(null!, new PrivatoWriteService(new PrivatoWriteRepository(db)), As(Kord, "EI"));
        Assert.IsType<Microsoft.AspNetCore.Mvc.OkObjectResult>(c.Create(Anna with { DataNascita = "1990-05-04", NoteBodyHtml = "<b>x</b>" }));
        var insert = db.Log.Single(l => l.Sql.Contains("INSERT INTO CIT_ANAGRAFICA")).Args;
        // The insert must bind id 40, the parsed birth date, and the note text with its tags
        // stripped, "x".
        Assert.Equal((40, new DateTime(1990, 5, 4), "x"), ((int)insert["id"]!, (DateTime)insert["dataNascita"]!, (string)insert["noteTxt"]!));
    }

    [Theory]
    [InlineData(1, null)]
    [InlineData(0, System.Net.HttpStatusCode.Conflict)]   // the row moved between the read and the write
    public void Update_is_guarded_by_the_values_read(int updated, System.Net.HttpStatusCode? status)
    {
        var stored = new Dictionary<string, object?> { ["ID_TIPO_ANAGR"] = 2, ["CODICE"] = "P1", ["COGNOME"] = "Bianchi", ["NOME"] = "Anna", ["STATO"] = "3" };
        // In order, the answers are the type flags, the stored row, 0, null, and the update's row
        // count.
        var db = new FakeDb().Then(Table([new Dictionary<string, object?> { ["STATO_ATTIVO"] = "Y", ["MATRICOLA"] = "N" }]), Table([stored]), 0, null, updated);
        // The hash is taken from the same stored row, so it matches. Only the row count of the
        // final UPDATE can then produce a Conflict.
        var form = Anna with { Telefono = "0212345", SnapshotHash = PrivatoSnapshot.Hash(new Dictionary<string, object?>(stored)) };
        var call = () => new PrivatiController(null!, new PrivatoWriteService(new PrivatoWriteRepository(db)), As(Kord, "EU")).Update(9, form);
        if (status is { } st) { Assert.Equal(st, Fails(() => call()).Status); return; }
        call();
        // The UPDATE is the last query. Its WHERE compares COGNOME to the value read, and it uses
        // IS NULL for INDIRIZZO, which the stored row lacks.
        var update = db.Log.Last();
        Assert.Contains("COGNOME=@p", update.Sql);
        Assert.Contains("INDIRIZZO IS NULL", update.Sql);
        Assert.Equal("0212345", update.Args["telefono"]);
    }

    /// <summary>
    /// A thrown ApiException may carry a list of errors or a single Field, and both are turned into
    /// field names.
    /// </summary>
    static string[] Errors(PrivatoForm f, PrivatoTipoFlags? tipo)
    {
        try { PrivatoRules.Validate(f, tipo); return []; }
        catch (ApiException e) { return e.Errors?.Select(x => x.Field).ToArray() ?? [e.Field!]; }
    }

    /// <summary>
    /// A minimal valid person with type 2, code P1 and Stato "3".
    /// </summary>
    static readonly PrivatoForm Anna = new() { IdTipoAnagr = 2, Codice = "P1", Cognome = "Bianchi", Nome = "Anna", Stato = "3" };

    [Theory]
    [InlineData("unknown type", "idTipoAnagr")]
    [InlineData("code of 11", "codice")]
    [InlineData("province of 3", "codProvincia")]
    [InlineData("active, type without Attivo", "stato")]
    [InlineData("no code, type needs one", "codice")]
    public void Form_rules(string rule, string field)
    {
        // Only "active…" rules get a type without Attivo, and only "no code…" rules get a type
        // that needs a code.
        var tipo = new PrivatoTipoFlags(StatoAttivo: !rule.StartsWith("active"), MatricolaRichiesta: rule.StartsWith("no code"));
        var f = rule switch
        {
            "code of 11" => Anna with { Codice = "12345678901" },
            "province of 3" => Anna with { CodProvincia = "MIL" },
            "active, type without Attivo" => Anna with { Stato = "1" },
            "no code, type needs one" => Anna with { Codice = " " },
            _ => Anna,
        };
        // Each rule must produce exactly one error, on its own field. "unknown type" passes no
        // flags at all.
        Assert.Equal([field], Errors(f, rule == "unknown type" ? null : tipo));
    }

    [Fact]
    public void A_person_without_code_passes_the_request_validation_when_the_type_needs_none()
    {
        // The code is null both in the form and in the Loaded copy, so request validation must not
        // refuse codice.
        var form = Anna with { Codice = null, Loaded = Anna with { Codice = null } };
        Assert.Empty(Http.RefusedFields(form));
        Assert.Empty(Errors(form, new PrivatoTipoFlags(StatoAttivo: true, MatricolaRichiesta: false)));
    }

    [Fact]
    public void Custom_data_draft_needs_insert_and_a_type() =>
        Outcome("tipoId", () => new PrivatoCdataController(null!, null!, null!, As(Kord, "EI")).Draft(0));

    /// <summary>
    /// "E" without U is refused. "EU" with a 10-byte file passes both checks and reaches the
    /// database.
    /// </summary>
    [Theory]
    [InlineData("E", 10, "403")]
    [InlineData("EU", 10, "sql")]
    public void Photo_upload_checks_grant_and_size(string grants, int length, string outcome) =>
        Outcome(outcome, () => new PrivatoFotoController(new PrivatoWriteRepository(new FakeDb()), As(Kord, grants))
            .Put(3, new FormFile(new MemoryStream(new byte[10]), 0, length, "file", "f.jpg")));

    [Fact]
    public void Links_and_reminders_follow_the_privati_grants()
    {
        // Links opened with a grant set lacking E are refused with 403.
        Outcome("403", () => new PrivatoCollegamentiController(new CollegamentiRepository(new FakeDb()), As(Kord, "IUD")).Get(3));
        // Creating a reminder with only E is refused with 403.
        Outcome("403", () => new PrivatoPromemoriaController(null!, null!, As(Kord, "E")).Create(3, null!));
    }
}
