/*
 * Tests the public wizard link: slugs and URLs from UrlTokenService, public status lookups, the
 * wizard config, logo and custom data, the upload grant, the responsible pick, the wizard user and
 * the web start link. In-memory fakes replace the token store, the modello reader, the public info
 * repository and the custom-data reader; the database is a FakeDb where one is needed. In the
 * Tokens fake the guid of modello n is "g" followed by n, and each modello keeps one serialized
 * config.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Syrilio.Common;
using Syrilio.Company;
using Syrilio.Evento;
using Syrilio.Evento.Creation;
using Syrilio.Tests.Support;
using Xunit;

namespace Syrilio.Tests.Evento;

public class WizardLinkTests
{
    /// <summary>
    /// Holds the serialized info content per modello; SlugOwner parses each stored config to find
    /// which modello owns a custom slug.
    /// </summary>
    private sealed class Tokens : IQbwUrlTokenRepository
    {
        public readonly Dictionary<int, string> Info = new();
        public (string Guid, string InfoContent)? GetByModello(int id) => Info.TryGetValue(id, out var i) ? ("g" + id, i) : null;
        public (int MainId, string InfoContent)? GetByGuid(string guid) => Info.Keys.Where(k => "g" + k == guid).Select(k => ((int, string)?)(k, Info[k])).FirstOrDefault();
        public int? SlugOwner(string slug) => Info.Where(kv => UrlTokenInfoContent.Parse(kv.Value).CustomSlug == slug).Select(kv => (int?)kv.Key).FirstOrDefault();
        public string SaveForModello(int id, string info) { Info[id] = info; return "g" + id; }
        /// <summary>
        /// With serializes the default config after passing it through f, then returns the same
        /// store so calls can be chained.
        /// </summary>
        public Tokens With(int id, Func<UrlTokenConfig, UrlTokenConfig> f) { Info[id] = UrlTokenInfoContent.Serialize(f(UrlTokenConfig.Defaults()), id); return this; }
    }

    /// <summary>
    /// Returns the same model info for every id.
    /// </summary>
    private sealed class Models(ModelloWizardInfo m) : IModelloReader { public ModelloWizardInfo Get(int modelloId) => m; }

    /// <summary>
    /// Counts lookups; only the guid "abc" is found, any other returns null.
    /// </summary>
    private sealed class Public : IPublicInfoRepository
    {
        public int Calls;
        public PublicInfoRow FindByGuid(string guid) { Calls++; return guid == "abc" ? new PublicInfoRow("E-12", "Aperto", null) : null!; }
    }

    private static ModelloWizardInfo Model(bool start = true, string titolo = "Guasto") =>
        new(start, "Segnalazione", titolo, "Classe", "Ambito", "Tipo", "Rossi", 1, null, "C ", true, "<p>i</p>", 4);

    [Fact]
    public void A_custom_name_is_slugified_and_taken_from_another_link_only_when_forced()
    {
        // Modello 8 already owns the slug il-mio-link.
        var tokens = new Tokens().With(8, c => c with { CustomSlug = "il-mio-link" });
        var svc = new UrlTokenService(tokens);
        // Modello 7 has no stored token yet: no wizard URL, while the public info URL is built
        // from the base and the id alone.
        Assert.Equal((null, "https://h/p/7"), (svc.GetForModello(7, "https://h/").WizardUrl, svc.GetForModello(7, "https://h/").PublicInfoUrl));
        var cfg = UrlTokenConfig.Defaults() with { CustomSlug = "  Il mio LINK! " };
        // "  Il mio LINK! " slugifies to il-mio-link, which modello 8 owns, so saving without
        // force fails on customSlug.
        Assert.Equal("customSlug", Assert.Throws<ApiException>(() => svc.SaveForModello(7, cfg, "https://h/")).Field);
        // With force, modello 7 takes the slug.
        Assert.Equal("https://h/web/il-mio-link", svc.SaveForModello(7, cfg, "https://h/", force: true).WizardUrl);
        // Modello 8 no longer answers with the slug and falls back to its guid g8.
        Assert.Equal("https://h/web/g8", svc.GetForModello(8, "https://h/").WizardUrl);
        // A description of 3000 characters is refused on the field config.
        Assert.Equal("config", Assert.Throws<ApiException>(() =>
            svc.SaveForModello(7, cfg with { GuidInfoDescriptionText = new string('x', 3000) }, "https://h/")).Field);
    }

    [Fact]
    public void Public_state_is_found_by_the_trimmed_code_with_the_model_texts()
    {
        var repo = new Public();
        // The [NRO_EVENTO] placeholder in the description is replaced by the event number.
        var tokens = new Tokens().With(7, c => c with { ConsultazionePublicInfoDescription = "Evento [NRO_EVENTO]", ConsultazionePublicInfoTitle = "Stato" });
        var c = new PublicInfoController(new PublicInfoService(repo, tokens, new Models(Model())));
        // The code " abc " is trimmed before the lookup.
        Assert.Equal(new PublicStatoResult(true, "E-12", "Aperto", null, "Evento E-12"), c.Stato(7, " abc "));
        Assert.False(c.Stato(7, "  ").Found || c.Stato(7, "zzz").Found);
        // The blank code asks nothing and "zzz" asks once, so two lookups in all.
        Assert.Equal(2, repo.Calls);   // a blank code asks nothing
        Assert.Equal("Stato", c.Config(7).Title);
    }

    private static WizardService Wizard(Tokens tokens, ModelloWizardInfo m, FakeDb? db = null) =>
        new(tokens, new Models(m), null!, null!, new CompanyRepository(db ?? new FakeDb()));

    [Fact]
    public void Wizard_config_keeps_absolute_redirects_only_and_asks_a_title_the_model_lacks()
    {
        // A relative redirect is dropped and the blank model title forces the title to be asked;
        // the guid " g7 " is trimmed.
        var tokens = new Tokens().With(7, c => c with { RedirectUrl = "/rel", HideTitolo = true, ChiusuraAutomatica = true });
        var cfg = Wizard(tokens, Model(titolo: " ")).Load(" g7 ");
        Assert.Equal((false, false, null, false, null, true), (cfg.Config.HideTitolo, cfg.HasTitolo, cfg.Config.RedirectUrl,
            cfg.Config.ChiusuraAutomatica, cfg.DefaultTitolo, cfg.IsWorkflow));
        // A model with a title supplies it as the default title.
        Assert.Equal("Guasto", Wizard(tokens.With(7, c => c), Model()).Load("g7").DefaultTitolo);
        // The logo bytes come from the company repository's database answer.
        Assert.Equal([1, 2], Wizard(tokens, Model(), new FakeDb().Then(new byte[] { 1, 2 })).Logo("g7"));
        // An unknown guid gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Wizard(tokens, Model()).Load("g9")).Status);
        // A model whose start flag is false gives 404 even for the logo.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Wizard(tokens, Model(start: false)).Logo("g7")).Status);
    }

    [Fact]
    public void Wizard_upload_needs_a_grant_for_its_link_and_event_an_enabled_link_and_an_event_of_its_model()
    {
        // The grant is tied to the link and event; " G7 " still matches g7, while event 13 does
        // not match a grant issued for 12.
        var grants = new WizardUploadGrant(new EphemeralDataProtectionProvider());
        grants.RequireValid(" G7 ", 12, grants.Create("g7", 12));
        Assert.Throws<ApiException>(() => grants.RequireValid("g7", 13, grants.Create("g7", 12)));
        WizardDocumentsService Docs(bool enabled, FakeDb db) =>
            new(new Tokens().With(7, c => c with { AllowDocumentsUpload = enabled }), new Models(Model()), null!, null!, db, grants);
        var db = new FakeDb();
        // A grant that does not validate gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Docs(true, db).Upload("g7", 12, "a.pdf", [1], "bad")).Status);
        // With uploads disabled the error is on the field documenti.
        Assert.Equal("documenti", Assert.Throws<ApiException>(() => Docs(false, db).Upload("g7", 12, "a.pdf", [1], grants.Create("g7", 12))).Field);
        // Neither refusal reaches the database.
        Assert.Empty(db.Log);
        // The answer 8 is not modello 7, so the event is rejected as not belonging to this link.
        Assert.Equal("Evento non valido per questo link.", Assert.Throws<ApiException>(() =>
            Docs(true, new FakeDb().Then(8)).Upload("g7", 12, "a.pdf", [1], grants.Create("g7", 12))).Message);
    }

    [Theory]
    [InlineData("Resolved", 4, null, 4)]
    [InlineData("NeedsUserPick", null, 6, 6)]
    [InlineData("NeedsUserPick", null, 0, null)]
    [InlineData("NeedsFunctionMemberPick", null, 2, 2)]
    [InlineData("NeedsFunctionMemberPick", null, 6, null)]   // not a member of the function
    public void Responsible_comes_from_the_resolution_or_a_valid_pick(string status, int? resolved, int? picked, int? expected)
    {
        // Bianchi, id 2, is the only function member: pick 6 fails under NeedsFunctionMemberPick
        // and pick 0 fails under NeedsUserPick.
        var resp = new ResolveResponsabileResult(status, resolved, [new RespCandidate(2, "Bianchi")], []);
        if (expected is int id) Assert.Equal(id, WizardResponsabilePick.Resolve(resp, picked));
        else Assert.Equal("responsabile", Assert.Throws<ApiException>(() => WizardResponsabilePick.Resolve(resp, picked)).Field);
    }

    [Fact]
    public void Wizard_user_is_the_configured_anonymous_one_or_the_session_user()
    {
        WizardUserResolver Resolver(FakeDb db, Syrilio.User.Utente? user) =>
            new(new Microsoft.AspNetCore.Http.HttpContextAccessor { HttpContext = Http.Context(user) }, db, new Privs().Grant(14, "DATIP"));
        // With anonymous access allowed, the configured anonymous user 9 comes from the database.
        Assert.Equal(new WizardUserAccess(9, true), Resolver(new FakeDb().Then(9), Http.Rossi).Resolve(anonymousAllowed: true));
        // Without a configured anonymous user the call answers 501.
        Assert.Equal(HttpStatusCode.NotImplemented, Assert.Throws<ApiException>(() => Resolver(new FakeDb(), Http.Rossi).ResolveUserId(true)).Status);
        // With anonymous access disallowed and no signed-in user the call answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<ApiException>(() => Resolver(new FakeDb(), null).ResolveUserId(false)).Status);
    }

    [Fact]
    public void Web_start_answers_the_link_of_a_visible_web_only_model()
    {
        // Modello 7 has link 3 and public info; modello 8 has neither.
        var modelli = FakeDb.Rows("ID,ID_CLASSE,DESCR,LINK_ID,SUPPORT_PUBLIC_INFO", [7, 1, "Guasto", 3, "Y"], [8, 1, "Normale", null, "N"]);
        // Each Svc call gets a fresh FakeDb and a copy of the table, so no call sees another's
        // consumed answers.
        EventoWebStartService Svc() => new(new EventoCreationLookupsRepository(new FakeDb().Then(new System.Data.DataTable(), modelli.Copy())),
            new UrlTokenService(new Tokens().With(7, c => c)));
        Assert.Equal("https://h/web/g7", Svc().UrlFor(5, false, 7, "https://h/"));
        // A model without a link is not found, as is the unknown id 9.
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Svc().UrlFor(5, false, 8, "https://h/")).Status);
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Svc().UrlFor(5, false, 9, "https://h/")).Status);
    }

    /// <summary>
    /// Serves both as the custom-data reader and as the user resolver, and remembers the access it
    /// was asked with.
    /// </summary>
    private sealed class Cdata(Syrilio.Cdata.CdataSection[] sections) : IWizardCdataReader, IWizardUserResolver
    {
        public WizardUserAccess? Seen;
        public IReadOnlyList<Syrilio.Cdata.CdataSection> ForModello(int id, WizardUserAccess a) { Seen = a; return sections; }
        /// <summary>
        /// The anonymous user is 9 and the session user is 5.
        /// </summary>
        public WizardUserAccess Resolve(bool anonymousAllowed) => new(anonymousAllowed ? 9 : 5, false);
        public int ResolveUserId(bool anonymousAllowed) => throw new NotSupportedException();
    }

    [Fact]
    public void Wizard_custom_data_is_read_as_the_link_user_and_narrowed_to_mandatory_fields()
    {
        static Syrilio.Cdata.CdataField F(int id, bool mandatory) => new(id, "f", "T", null, null, null, false, mandatory, false, null, null, null, null);
        var cdata = new Cdata([new(1, "A", [F(1, true), F(2, false)]), new(2, "B", [F(3, false)])]);
        var tokens = new Tokens().With(7, c => c with { AnonymousLogin = true, CustomdataViewMode = "mandatoryOnly" });
        var sections = new WizardService(tokens, new Models(Model()), cdata, cdata, null!).LoadCdata("g7");
        // Anonymous login makes the data be read as user 9.
        Assert.Equal(9, cdata.Seen!.UserId);
        // mandatoryOnly keeps field 1 alone; section B has no mandatory field, so none of its
        // fields is returned.
        Assert.Equal([1], sections.SelectMany(x => x.Fields).Select(f => f.Id));
    }
}
