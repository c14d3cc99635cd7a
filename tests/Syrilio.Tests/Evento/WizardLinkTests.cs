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
    private const string Base = "https://h/";

    private sealed class Tokens : IQbwUrlTokenRepository
    {
        public readonly Dictionary<int, string> Info = new();
        public (string Guid, string InfoContent)? GetByModello(int id) => Info.TryGetValue(id, out var i) ? ("g" + id, i) : null;
        public (int MainId, string InfoContent)? GetByGuid(string guid) =>
            Info.Keys.Where(k => "g" + k == guid).Select(k => ((int, string)?)(k, Info[k])).FirstOrDefault();
        public int? SlugOwner(string slug) =>
            Info.Where(kv => UrlTokenInfoContent.Parse(kv.Value).CustomSlug == slug).Select(kv => (int?)kv.Key).FirstOrDefault();
        public string SaveForModello(int id, string info) { Info[id] = info; return "g" + id; }
        public Tokens With(int id, UrlTokenConfig c) { Info[id] = UrlTokenInfoContent.Serialize(c, id); return this; }
    }

    private static UrlTokenConfig Cfg(Func<UrlTokenConfig, UrlTokenConfig>? f = null) => (f ?? (c => c))(UrlTokenConfig.Defaults());

    [Fact]
    public void A_model_without_a_link_has_only_the_public_info_url()
    {
        var r = new UrlTokenService(new Tokens()).GetForModello(7, Base);
        Assert.Equal((null, null, "https://h/p/7"), (r.Guid, r.WizardUrl, r.PublicInfoUrl));
    }

    [Fact]
    public void A_custom_name_is_slugified_and_taken_from_another_link_only_when_forced()
    {
        var tokens = new Tokens().With(8, Cfg(c => c with { CustomSlug = "il-mio-link" }));
        var svc = new UrlTokenService(tokens);
        var e = Assert.Throws<ApiException>(() => svc.SaveForModello(7, Cfg(c => c with { CustomSlug = "  Il mio LINK! " }), Base));
        Assert.Equal("customSlug", e.Field);
        var r = svc.SaveForModello(7, Cfg(c => c with { CustomSlug = "  Il mio LINK! " }), Base, force: true);
        Assert.Equal("https://h/web/il-mio-link", r.WizardUrl);
        Assert.Null(UrlTokenInfoContent.Parse(tokens.Info[8]).CustomSlug);
        Assert.Equal("https://h/web/g8", svc.GetForModello(8, Base).WizardUrl);
        Assert.Equal("config", Assert.Throws<ApiException>(() =>
            svc.SaveForModello(7, Cfg(c => c with { GuidInfoDescriptionText = new string('x', 3000) }), Base)).Field);
    }

    private sealed class Public(PublicInfoRow? row) : IPublicInfoRepository
    {
        public int Calls;
        public PublicInfoRow FindByGuid(string guid) { Calls++; return guid == "abc" ? row! : null!; }
    }

    private sealed class Models(ModelloWizardInfo? m) : IModelloReader
    {
        public ModelloWizardInfo Get(int modelloId) => m!;
    }

    private static ModelloWizardInfo Model(bool start = true, string titolo = "Guasto", bool publicInfo = true) =>
        new(start, "Segnalazione", titolo, "Classe", "Ambito", "Tipo", "Rossi", 1, null, "C ", publicInfo, "<p>i</p>", 4);

    [Fact]
    public void Public_state_is_found_by_the_trimmed_code_with_the_model_texts()
    {
        var repo = new Public(new PublicInfoRow("E-12", "Aperto", null));
        var tokens = new Tokens().With(7, Cfg(c => c with { ConsultazionePublicInfoDescription = "Evento [NRO_EVENTO]", ConsultazionePublicInfoTitle = "Stato" }));
        var c = new PublicInfoController(new PublicInfoService(repo, tokens, new Models(Model())));
        Assert.Equal(new PublicStatoResult(true, "E-12", "Aperto", null, "Evento E-12"), c.Stato(7, " abc "));
        Assert.False(c.Stato(7, "  ").Found);
        Assert.False(c.Stato(7, "zzz").Found);
        Assert.Equal(2, repo.Calls);
        Assert.Equal("Stato", c.Config(7).Title);
        Assert.Equal(UrlTokenConfig.Defaults().ConsultazionePublicInfoTitle,
            new PublicInfoService(repo, tokens, new Models(Model(publicInfo: false))).Config(7).Title);
    }

    private sealed class NoUsers : IWizardUserResolver
    {
        public WizardUserAccess Resolve(bool anonymousAllowed) => throw new NotSupportedException();
        public int ResolveUserId(bool anonymousAllowed) => throw new NotSupportedException();
    }

    private static WizardService Wizard(Tokens tokens, ModelloWizardInfo? m, FakeDb? db = null) =>
        new(tokens, new Models(m), null!, new NoUsers(), new CompanyRepository(db ?? new FakeDb()));

    [Theory]
    [InlineData("g9", true)]    // unknown link
    [InlineData("  ", true)]
    [InlineData("g7", false)]   // model not started from the wizard
    public void Wizard_refuses_an_unknown_link_or_a_model_not_started_from_it(string info, bool start)
    {
        var w = Wizard(new Tokens().With(7, Cfg()), Model(start));
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => w.Load(info)).Status);
        Assert.Throws<ApiException>(() => w.Logo(info));
    }

    [Fact]
    public void Wizard_config_keeps_absolute_redirects_only_and_asks_a_title_the_model_lacks()
    {
        var tokens = new Tokens().With(7, Cfg(c => c with { RedirectUrl = "/rel", HideTitolo = true, ChiusuraAutomatica = true, EventoClosureEsito = "OK" }));
        var cfg = Wizard(tokens, Model(titolo: " ")).Load(" g7 ");
        Assert.Equal((7, false, false, null, false, null, true), (cfg.ModelloId, cfg.Config.HideTitolo, cfg.HasTitolo, cfg.Config.RedirectUrl,
            cfg.Config.ChiusuraAutomatica, cfg.DefaultTitolo, cfg.IsWorkflow));
        var titled = Wizard(new Tokens().With(7, Cfg(c => c with { RedirectUrl = "https://x" })), Model()).Load("g7");
        Assert.Equal(("https://x", "Guasto", true), (titled.Config.RedirectUrl, titled.DefaultTitolo, titled.HasTitolo));
        Assert.Equal([1, 2], Wizard(new Tokens().With(7, Cfg()), Model(), new FakeDb().Then(new byte[] { 1, 2 })).Logo("g7"));
    }

    [Fact]
    public void Upload_grant_holds_for_its_link_and_event_only()
    {
        var grant = new WizardUploadGrant(new EphemeralDataProtectionProvider());
        var token = grant.Create("g7", 12);
        grant.RequireValid(" G7 ", 12, token);
        Assert.Throws<ApiException>(() => grant.RequireValid("g7", 13, token));
        Assert.Throws<ApiException>(() => grant.RequireValid("g8", 12, token));
        Assert.Throws<ApiException>(() => grant.RequireValid("g7", 12, token + "x"));
        Assert.Throws<ApiException>(() => grant.RequireValid("g7", 12, null));
    }

    [Theory]
    [InlineData("Resolved", 4, null, 4)]
    [InlineData("NeedsUserPick", null, 6, 6)]
    [InlineData("NeedsUserPick", null, 0, null)]
    [InlineData("NeedsFunctionMemberPick", null, 2, 2)]
    [InlineData("NeedsFunctionMemberPick", null, 6, null)]   // not a member of the function
    public void Responsible_comes_from_the_resolution_or_a_valid_pick(string status, int? resolved, int? picked, int? expected)
    {
        var resp = new ResolveResponsabileResult(status, resolved, [new RespCandidate(2, "Bianchi")], []);
        if (expected is int id) Assert.Equal(id, WizardResponsabilePick.Resolve(resp, picked));
        else Assert.Equal("responsabile", Assert.Throws<ApiException>(() => WizardResponsabilePick.Resolve(resp, picked)).Field);
    }

    [Fact]
    public void Wizard_user_is_the_configured_anonymous_one_or_the_session_user()
    {
        WizardUserResolver Resolver(FakeDb db, Syrilio.User.Utente? user) =>
            new(new Microsoft.AspNetCore.Http.HttpContextAccessor { HttpContext = Http.Context(user) }, db, new Privs().Grant(14, "DATIP"));
        Assert.Equal(new WizardUserAccess(9, true), Resolver(new FakeDb().Then(9), Http.Rossi).Resolve(anonymousAllowed: true));
        Assert.Equal(HttpStatusCode.NotImplemented, Assert.Throws<ApiException>(() => Resolver(new FakeDb(), Http.Rossi).ResolveUserId(true)).Status);
        Assert.Equal(5, Resolver(new FakeDb(), Http.Rossi).ResolveUserId(false));
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<ApiException>(() => Resolver(new FakeDb(), null).ResolveUserId(false)).Status);
    }

    [Fact]
    public void Wizard_upload_needs_a_grant_an_enabled_link_and_an_event_of_its_model()
    {
        var grants = new WizardUploadGrant(new EphemeralDataProtectionProvider());
        WizardDocumentsService Docs(Tokens t, FakeDb db) => new(t, new Models(Model()), null!, null!, db, grants);
        var closed = new Tokens().With(7, Cfg(c => c with { AllowDocumentsUpload = false }));
        var open = new Tokens().With(7, Cfg(c => c with { AllowDocumentsUpload = true }));
        var db = new FakeDb();
        Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Docs(open, db).Upload("g7", 12, "a.pdf", [1], "bad")).Status);
        Assert.Equal("documenti", Assert.Throws<ApiException>(() => Docs(closed, db).Upload("g7", 12, "a.pdf", [1], grants.Create("g7", 12))).Field);
        Assert.Empty(db.Log);
        Assert.Equal("Evento non valido per questo link.", Assert.Throws<ApiException>(() =>
            Docs(open, new FakeDb().Then(8)).Upload("g7", 12, "a.pdf", [1], grants.Create("g7", 12))).Message);
    }
}
