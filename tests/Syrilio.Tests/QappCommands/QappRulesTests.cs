/*
 * Covers the pure rules behind QApp commands: which rows a user sees, how handler and download
 * addresses are built and kept on the app's origin, which hooks exist and for which module, and
 * how close-check verdicts and main ids are formed, with no database or network.
 */
using Syrilio.QappCommands;
using Syrilio.QappCommands.Domain;
using Xunit;

namespace Syrilio.Tests.QappCommands;

public class QappRulesTests
{
    static QappCommandRow Row(string needed = "N", string? filter = null, bool exec = true, bool pers2 = false, bool active = true) =>
        new(1, 9, "Q", "https://qapp.test/app", "Cap", 14, 1, filter, active, needed, false, null, exec, false, pers2, false, false, false);

    /// <summary>
    /// Reads a parameter JSON with destination, supportedApp and customHook; the ! relies on the
    /// reader returning a value for this well-formed JSON.
    /// </summary>
    static CmdParams Params(string destination, string supportedApp = "", string hook = "") =>
        CmdParamsReader.Read($$"""{"destination":"{{destination}}","supportedApp":"{{supportedApp}}","customHook":"{{hook}}"}""")!;

    /// <summary>
    /// The gate context has destination TS and filter id 5, so filter 3;5 passes and 3;15 fails,
    /// because an entry must equal the id rather than contain it. A needed value of 2 hides the row
    /// unless PERS2 is granted, and supportedApp Desktop hides it too.
    /// </summary>
    [Theory]
    [InlineData("N", null, true, false, true, "TS", "", 5, true)]
    [InlineData("N", null, false, false, true, "TS", "", 5, false)]   // no PRIV_EXECUTE
    [InlineData("2", null, true, false, true, "TS", "", 5, false)]    // PRIV_PERS2 needed
    [InlineData("2", null, true, true, true, "TS", "", 5, true)]
    [InlineData("N", "3;5", true, false, true, "TS", "", 5, true)]
    [InlineData("N", "3;15", true, false, true, "TS", "", 5, false)]  // filter names another type
    [InlineData("N", null, true, false, false, "TS", "", 5, false)]   // inactive
    [InlineData("N", null, true, false, true, "PT", "", 5, false)]    // other destination
    [InlineData("N", null, true, false, true, "TS", "Desktop", 5, false)]
    public void Gate_follows_privileges_filter_and_destination(string needed, string? filter, bool exec, bool pers2, bool active,
        string destination, string supportedApp, int filterId, bool visible)
    {
        var gate = new QappGateContext("TS", filterId, false);
        Assert.Equal(visible, QappCommandGate.IsVisible(Row(needed, filter, exec, pers2, active), Params(destination, supportedApp), gate));
    }

    [Fact]
    public void Gate_refuses_unreadable_parameters()
        => Assert.False(QappCommandGate.IsVisible(Row(), null, new QappGateContext("TS", null, true)));

    /// <summary>
    /// An ftp address or an empty string has no origin. An origin keeps scheme, host and an
    /// explicit port, and drops path and query.
    /// </summary>
    [Theory]
    [InlineData("ftp://qapp.test/x", null)]
    [InlineData("", null)]
    [InlineData("https://qapp.test:8443/app/?k=1", "https://qapp.test:8443")]
    public void Origin_needs_an_absolute_http_address(string webUrl, string? origin)
        => Assert.Equal(origin, QappEndpoint.Origin(webUrl));

    [Fact]
    public void Handler_uri_carries_command_main_id_token_and_mode()
    {
        // The existing query is kept and the new pairs follow with &: CMD=LOGIN, the token, the
        // escaped command (a space becomes %20), the main id and the mode.
        var uri = QappEndpoint.HandlerUri("https://qapp.test/app?x=1", "Cmd 1", "12_3", "tk", "A")!;
        Assert.Equal("https://qapp.test/app?x=1&CMD=LOGIN&TKN=tk&QAPP_CMD=Cmd%201&MAIN_ID=12_3&mode=A", uri.AbsoluteUri);
        Assert.Null(QappEndpoint.HandlerUri("not a url", "c", "1", "", "P"));
    }

    /// <summary>
    /// A relative path resolves against the app address. An absolute one must share its scheme and
    /// host, so another host or plain http is refused.
    /// </summary>
    [Theory]
    [InlineData("/files/a.pdf", "https://qapp.test/files/a.pdf")]
    [InlineData("https://qapp.test/f", "https://qapp.test/f")]
    [InlineData("https://evil.test/f", null)]
    [InlineData("http://qapp.test/f", null)]
    public void Download_address_must_stay_on_the_qapp_origin(string url, string? expected)
        => Assert.Equal(expected, QappEndpoint.SameOriginUrl("https://qapp.test/app", url)?.AbsoluteUri);

    /// <summary>
    /// Canonical maps any casing of a known hook to one spelling and unknown names to null;
    /// ChiudiIntervento is accepted on kord 23 but not on 14.
    /// </summary>
    [Theory]
    [InlineData("afterload", 4, "AfterLoad", true)]
    [InlineData("ChiudiIntervento", 23, "ChiudiIntervento", true)]
    [InlineData("ChiudiIntervento", 14, "ChiudiIntervento", false)]
    [InlineData("Unknown", 4, null, false)]
    public void Hooks_are_canonical_and_bound_to_their_module(string raw, int kord, string? canonical, bool accepted)
    {
        Assert.Equal(canonical, QappHookRules.Canonical(raw));
        Assert.Equal(accepted, canonical is not null && QappHookRules.AcceptsKord(canonical, kord));
    }

    [Fact]
    public void Hook_candidate_must_declare_the_hook_for_the_module()
    {
        // The declared customHook matches the asked hook regardless of case, but only on the
        // hook's own module; the display hook is not a run hook.
        var p = Params("CH", hook: "chiudievento");
        Assert.True(QappHookRules.IsCandidate(Row(), p, "ChiudiEvento", 14));
        Assert.False(QappHookRules.IsCandidate(Row(), p, "ChiudiEvento", 23));
        Assert.False(QappHookRules.IsRunHook("DisplayChiudiDisposizione"));
    }

    [Fact]
    public void Activity_ids_are_deduplicated_and_bounded()
    {
        // Duplicates are dropped and first-seen order is kept; a zero id or a list of 201 ids
        // turns the whole result into null.
        Assert.Equal([3L, 4L], QappHookRules.NormalizeAttivitaIds([3, 4, 3]));
        Assert.Null(QappHookRules.NormalizeAttivitaIds([3, 0]));
        Assert.Null(QappHookRules.NormalizeAttivitaIds(Enumerable.Range(1, 201).Select(i => (long)i).ToList()));
    }

    [Fact]
    public void Display_check_hides_the_button_only_on_a_refusal()
    {
        // With the second flag false, a Stop in the fourth argument still allows. With it true,
        // the fifth argument decides: Stop refuses and carries its message, a failure answer
        // refuses, and Proceed allows.
        var p = Params("CH");
        Assert.True(QappCloseCheck.Display(true, false, p, new QappAnswer(QappDecision.Stop, "no", null, null), null).Allowed);
        var refused = QappCloseCheck.Display(true, true, p, null, new QappAnswer(QappDecision.Stop, "chiusa", null, null));
        Assert.Equal(new QappDisplayVerdict(false, "chiusa", null), refused);
        Assert.False(QappCloseCheck.Display(true, true, p, null, QappAnswer.Failure("giù")).Allowed);
        Assert.True(QappCloseCheck.Display(true, true, p, null, new QappAnswer(QappDecision.Proceed, null, null, null)).Allowed);
    }

    [Fact]
    public void Main_id_joins_record_and_qualifier()
    {
        Assert.Equal("12_3", QappMainId.Record(12, 3));
        Assert.Equal("12", QappMainId.Record(12, null));
    }
}
