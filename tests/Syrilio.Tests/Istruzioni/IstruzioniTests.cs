/*
 * Tests for the instructions endpoint of IstruzioniController, which goes through
 * IstruzioniRepository to a FakeDb. One test checks that the grant string given for area 14
 * decides whether Get is refused. One checks which text comes back: the template HTML or the
 * event's RTF converted to HTML. The last checks that a missing event row ends in NotFound.
 */
using Microsoft.AspNetCore.Mvc;
using Syrilio.Istruzioni;
using Syrilio.Upgrade;
using Xunit;
using Syrilio.Tests.Support;
using static Syrilio.Tests.Signed;

namespace Syrilio.Tests.Istruzioni;

public class IstruzioniTests
{
    /// <summary>
    /// The grant string "IUD" has no E and is refused with 403, while "E" gets past the grant check
    /// and reaches the repository.
    /// </summary>
    [Theory]
    [InlineData("IUD", "403")]
    [InlineData("E", "sql")]
    public void Instructions_need_the_events_execute_grant(string grants, string outcome) =>
        Outcome(outcome, () => new IstruzioniController(new IstruzioniRepository(new FakeDb(), null!), As(14, grants)).Get(9));

    /// <summary>
    /// A template that is not blank wins. A whitespace-only template falls back to the RTF
    /// converted by RtfHtmlConverter. A null template with blank RTF yields an empty string.
    /// </summary>
    [Theory]
    [InlineData("<p>Modello</p>", @"{\rtf1 Evento}", "<p>Modello</p>")]  // the template wins
    [InlineData("  ", @"{\rtf1\ansi Evento}", "Evento")]                 // blank template: the event's RTF
    [InlineData(null, " ", "")]
    public void Effective_instructions(string? template, string? rtf, string expected)
    {
        var db = Db([new Dictionary<string, object?> { ["INSTRUCTIONS"] = rtf, ["TEMPLATE_HTML"] = template }]);
        var ok = Assert.IsType<OkObjectResult>(new IstruzioniController(new IstruzioniRepository(db, new RtfHtmlConverter()), As(14, "E")).Get(9));
        // The result value is read through reflection because only its "contenuto" property is
        // known here.
        var html = (string)ok.Value!.GetType().GetProperty("contenuto")!.GetValue(ok.Value)!;
        // An empty expectation is compared exactly, since Contains with "" would pass for any
        // HTML.
        if (expected == "") Assert.Equal("", html); else Assert.Contains(expected, html);
        // The requested id 9 must reach the query as the eventId parameter.
        Assert.Equal(9, db.Log[0].Args["eventId"]);
    }

    [Fact]
    public void An_unknown_event_is_not_found() =>
        Assert.IsType<NotFoundResult>(new IstruzioniController(new IstruzioniRepository(Db(NoRows), null!), As(14, "E")).Get(9));
}
