using System.DirectoryServices.Protocols;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Calendar;
using Syrilio.Cdata;
using Syrilio.Checklist;
using Syrilio.Collegamenti;
using Syrilio.Collegati;
using Syrilio.Config;
using Syrilio.Documenti;
using Syrilio.Documenti.Estratti;
using Syrilio.Riferimenti;
using Syrilio.FoglioCalcolo;
using Syrilio.Common;
using Syrilio.Documenti.Archivio;
using Syrilio.Documenti.Import;
using Syrilio.Email;
using Syrilio.Evento;
using Syrilio.Evento.Creation;
using Syrilio.Evento.Duplica;
using Syrilio.Interventi;
using Syrilio.Istruzioni;
using Syrilio.Licenza;
using Syrilio.LdapTest;
using Syrilio.Localita;
using Syrilio.Mfa;
using Syrilio.Opzioni;
using Syrilio.Organigrammi;
using Syrilio.Ops;
using Syrilio.Progetti;
using Syrilio.PostaInArrivo;
using Syrilio.Privilegi;
using Syrilio.QappCommands;
using Syrilio.QappData;
using Syrilio.QappLaunch;
using Syrilio.Qvm;
using Syrilio.Rubrica;
using Syrilio.Messaggi;
using Syrilio.Cruscotti;
using Syrilio.Consultazioni;
using Syrilio.Funzioni;
using Syrilio.Articoli;
using Syrilio.Company;
using Syrilio.Contatti;
using Syrilio.Clifor;
using Syrilio.GridSettings;
using Syrilio.Indirizzi;
using Syrilio.Personale;
using Syrilio.Privati;
using Syrilio.Printing;
using Syrilio.AltreAnagrafiche;
using Syrilio.Menu;
using Syrilio.OpenModule;
using Syrilio.Promemoria;
using Syrilio.Upgrade;
using Syrilio.UserOptions;
using Syrilio.User;
using Syrilio.Preferiti;

public class Program
{
    public static void Main(string[] args) => BuildAndRun(args);

    /// <summary>
    /// Builds configuration, registers services, then assembles the request pipeline. Pipeline
    /// order below is significant, because each middleware sees only what the ones before it have
    /// set up.
    /// </summary>
    static void BuildAndRun(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // In production the API also listens on the configured LAN port; see QvmLanEndpoint.
        // Must run before the host builds.
        if (builder.Environment.IsProduction())
        {
            QvmLanEndpoint.ExposeConfiguredPortOnLan(builder.WebHost);
        }

        // appsettings.local.json is optional; carries real connection strings etc.
        builder.Configuration.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);
        // Environment variables and command-line arguments override everything else; this is
        // how a deployment sets per-instance values without shipping a file per instance.
        builder.Configuration.AddEnvironmentVariables();
        // CreateBuilder already reads environment variables and the command line, but a source
        // added later overrides the ones added before it. Adding both again after
        // appsettings.local.json is what lets them beat that file. Without these two lines the
        // local file would win over the environment.
        builder.Configuration.AddCommandLine(args);

        builder.Services.AddControllers();

        RequestTooLargeResponse.AddRequestTooLargeResponse(builder.Services);

        // Multipart uploads may be up to 512 MB.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o =>
        {
            // 536_870_912 = 512 × 1024 × 1024. This caps multipart form parsing only; the server's
            // own request-body size limit applies separately.
            o.MultipartBodyLengthLimit = 536_870_912; // 512 MB
        });

        // Gzip/Brotli the JSON and script bodies the SPA pulls, also over HTTPS. Has to run
        // before the static-files middleware so the wwwroot payload is eligible.
        builder.Services.AddResponseCompression(options =>
        {
            // Compression over HTTPS is off by default in ASP.NET Core. This turns it on for every
            // response with a listed MIME type.
            options.EnableForHttps = true;
            options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "application/json" });
        });

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddHttpClient();
        // The in-memory session fallback below builds its own MemoryDistributedCache and does not
        // use this cache.
        builder.Services.AddMemoryCache();

        // OnlyOffice infrastructure.
        builder.Services.AddScoped<OnlyOfficeConverter>();
        builder.Services.AddScoped<OnlyOfficeBuilder>();
        builder.Services.AddScoped<DocSubstitutionService>();
        // Resolves the shared Documenti - files section.
        builder.Services.AddScoped<AltriFileOnlyOfficeService>();

        // Shared per-document edit lease registry. Singleton so every endpoint
        // stage sees the same state; one instance per API process.
        builder.Services.AddSingleton(_ => new OnlyOfficeEditLease(TimeProvider.System));

        // Comunicazione document-run service.
        builder.Services.AddScoped<Syrilio.Documenti.ComunicazioneFromDocumentService>();

        // Comunicazione N-target duplication service.
        builder.Services.AddScoped<Syrilio.Documenti.ComunicazioneDuplicaService>();

        // Shared CDATA-template data loader.
        builder.Services.AddScoped<Syrilio.Documenti.ModelloTagDataLoader>();

        // Shared substitution core.
        builder.Services.AddScoped<Syrilio.Api.Documenti.OnlyOffice.ModelloSubstitutionService>();

        // MODELLO-driven comunicazione draft service.
        builder.Services.AddScoped<Syrilio.Documenti.ComunicazioneDaModelloService>();

        // Shared Data Protection keyring for this process. Config override is
        // DataProtection:KeysPath; the default is a folder under LocalApplicationData.
        var dataProtectionKeysPath = builder.Configuration["DataProtection:KeysPath"]
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syrilio", "DataProtection-Keys");
        // The application name isolates the keyring: payloads protected under another name cannot
        // be read here. Changing the name or the keys folder makes everything protected earlier
        // unreadable, the session cookie included.
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeysPath))
            .SetApplicationName("Syrilio");

        // Session (server-side state) backed by a file-system IDistributedCache so that
        // sessions survive an app pool recycle. Config override is Session:StorePath; the
        // default is a folder under LocalApplicationData.
        var sessionStoreRoot = builder.Configuration["Session:StorePath"]
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syrilio", "Sessions");
        // The factory runs on first resolution, not at startup, so a bad session folder is only
        // found then. The connection string is read once here, and a later configuration reload
        // does not move the store. Only IO and access errors fall back to memory; any other
        // exception reaches whoever first asks for the cache.
        builder.Services.AddSingleton<IDistributedCache>(sp =>
        {
            // One store per database.
            var connectionString = ConnectionStringResolver.Resolve(
                sp.GetRequiredService<IConfiguration>());
            var sessionFolder = FileSessionStore.DirectoryFor(sessionStoreRoot, connectionString);
            try
            {
                return new FileSessionStore(
                    sessionFolder,
                    sp.GetRequiredService<IDataProtectionProvider>(),
                    TimeProvider.System);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The session folder cannot be used: sessions live in memory until the
                // next restart, in exchange for a boot that does not fail.
                sp.GetRequiredService<ILogger<FileSessionStore>>().LogError(ex,
                    "Session folder {Folder} is not writable: sessions are kept in memory and a restart logs everyone out", sessionFolder);
                return new MemoryDistributedCache(Microsoft.Extensions.Options.Options.Create(new MemoryDistributedCacheOptions()));
            }
        });
        builder.Services.AddSession(options =>
        {
            options.Cookie.HttpOnly = true;
            // Essential cookies are written even when a cookie-consent policy has not been
            // accepted. Without this, the session would never start under such a policy.
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            // SameAsRequest keeps the cookie suitable for both the Angular dev
            // server (http://localhost:4200) and a real HTTPS deployment with
            // no toggling.
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            // The idle timer restarts on each request that uses the session. After 8 hours without
            // one, the server drops the session data. The cookie itself has no expiry and lasts
            // until the browser session ends.
            options.IdleTimeout = TimeSpan.FromHours(8);
        });

        // Proxy chains forward the original client address in X-Forwarded-For; the
        // middleware below rewrites Request.RemoteIpAddress to that value.
        builder.Services.Configure<ForwardedHeadersOptions>(o =>
        {
            // XForwardedProto matters as much as the address. Behind a proxy that terminates TLS
            // it turns Request.Scheme back into https. That decides whether the session cookie
            // gets the Secure flag under SameAsRequest, and whether HSTS emits its header.
            o.ForwardedHeaders =
                ForwardedHeaders.XForwardedFor |
                ForwardedHeaders.XForwardedProto;
        });

        builder.Services.AddSyrilioCors();
        builder.Services.AddSyrilioRateLimiter();

        // UseExceptionHandler() below is called without a path or delegate. It needs a
        // problem-details service or an IExceptionHandler registered, and startup fails without
        // them.
        builder.Services.AddProblemDetails();
        // Handler for unhandled exceptions; see ApiExceptionHandler.
        builder.Services.AddExceptionHandler<ApiExceptionHandler>();
        builder.Services.AddRateLimiter(o =>
        {
            // The limiter's default rejection status is 503. 429 lets clients tell throttling
            // apart from an outage.
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Fixed window of 30 requests per minute per client address. With QueueLimit 0, the
            // 31st request in a window is refused at once with 429 instead of waiting. Each window
            // starts a fresh count, so a client can get up to 60 through in a short span that
            // straddles two windows. Requests with no remote address all share the "unknown"
            // bucket.
            o.AddPolicy("public", ctx =>
                RateLimitPartition.GetFixedWindowLimiter(
                    partitionKey: ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    factory: _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 30,
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0
                    }));
        });

        // SQL (SQL Server). Connection string resolved via ConnectionStringResolver.
        builder.Services.AddSingleton<IDbConnectionFactory, SqlConnectionFactory>();
        // Singleton: the connection string is resolved once, on first use, and kept for the life
        // of the process even if the configuration file reloads.
        builder.Services.AddSingleton(sp =>
            new SqlAuthService(ConnectionStringResolver.Resolve(
                sp.GetRequiredService<IConfiguration>())));

        builder.Services.AddScoped<PrivilegiRepository>();
        builder.Services.AddScoped<UtenteRepository>();
        builder.Services.AddScoped<PasswordService>();
        builder.Services.AddScoped<SessionLogin>();
        // IUtenteAttivo is served by the user repository.
        builder.Services.AddScoped<Syrilio.Auth.IUtenteAttivo>(sp => sp.GetRequiredService<UtenteRepository>());
        builder.Services.AddScoped<WebAccessLog>();
        builder.Services.AddScoped<LoginAccessService>();
        // Licence guards; singletons so the middleware never pulls a scoped dependency.
        builder.Services.AddSingleton<QwebLeaseGuard>();
        builder.Services.AddSingleton<LicenceSeatsGuard>();
        // MFA repository and service.
        builder.Services.AddScoped<MfaRepository>();
        builder.Services.AddScoped<MfaService>();
        builder.Services.AddScoped<CurrentUser>();
        // Process-wide map of live web sessions.
        builder.Services.AddSingleton<WebUserPresence>();
        // Usage counters, shared process-wide.
        builder.Services.AddSingleton<UsageMetrics>();

        // Working Options repositories and support services.
        builder.Services.AddScoped<OpzioniRepository>();
        builder.Services.AddScoped<MailOptionsRepository>();
        builder.Services.AddScoped<MailConnectionTester>();
        // Email module repository and the service on top of it.
        builder.Services.AddScoped<EmailRepository>();
        builder.Services.AddScoped<EmailService>();
        builder.Services.AddScoped<Syrilio.Documenti.RecordDocumentsGate>();
        builder.Services.AddScoped<PostaAccess>();
        builder.Services.AddScoped<PostaImap>();
        builder.Services.AddScoped<PostaRepository>();
        builder.Services.AddScoped<PostaService>();
        builder.Services.AddScoped<VisibilityContextFactory>();
        builder.Services.AddScoped<ILdapSettingsRepository, LdapSettingsRepository>();
        builder.Services.AddScoped<ILdapAuthenticator, LdapAuthenticator>();
        builder.Services.AddScoped(sp => new LdapTestService(
            sp.GetRequiredService<ILdapSettingsRepository>(),
            sp.GetRequiredService<ILdapAuthenticator>(),
            // LdapTest:Enabled is the master switch; defaults to false.
            sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
                .GetValue<bool>("LdapTest:Enabled")));
        // Provides the default company.
        builder.Services.AddScoped<CompanyRepository>();
        builder.Services.AddScoped<GridSettingsRepository>();

        // CLifor (suppliers and clients): read model.
        builder.Services.AddScoped<CliforRepository>();
        // Write path for the CLifor main module. Registered as itself and adapted to its
        // port below, so both resolve the same instance.
        builder.Services.AddScoped<CliforWriteRepository>();
        builder.Services.AddScoped<ICliforWriteRepository>(sp => sp.GetRequiredService<CliforWriteRepository>());
        builder.Services.AddScoped<CliforWriteService>();
        builder.Services.AddScoped<CliforQappPrintRepository>();
        builder.Services.AddScoped<CliforPrintService>();
        builder.Services.AddScoped<RegistryPrintService>();
        builder.Services.AddScoped<RegistryQappPrintService>();
        // Addresses.
        builder.Services.AddScoped<IndirizziWriteRepository>();
        builder.Services.AddScoped<IndirizziWriteService>();
        builder.Services.AddScoped<PersonaleRepository>();
        // Write path for the Personale main module. Registered as itself and adapted to its
        // port below, so both resolve the same instance.
        builder.Services.AddScoped<PersonaleWriteRepository>();
        builder.Services.AddScoped<IPersonaleWriteRepository>(sp => sp.GetRequiredService<PersonaleWriteRepository>());
        builder.Services.AddScoped<PersonaleWriteService>();
        builder.Services.AddScoped<PrivatoRepository>();
        // Write path for the Privati main module. Registered as itself and adapted to its
        // port below.
        builder.Services.AddScoped<PrivatoWriteRepository>();
        builder.Services.AddScoped<IPrivatoWriteRepository>(sp => sp.GetRequiredService<PrivatoWriteRepository>());
        builder.Services.AddScoped<PrivatoWriteService>();
        builder.Services.AddScoped<CarrieraRepository>();
        builder.Services.AddScoped<CarrieraWriteRepository>();
        builder.Services.AddScoped<CarrieraWriteService>();
        // Funzioni.
        builder.Services.AddScoped<FunzioneRepository>();
        builder.Services.AddScoped<FunzioneWriteRepository>();
        builder.Services.AddScoped<IFunzioneWriteRepository>(sp => sp.GetRequiredService<FunzioneWriteRepository>());
        builder.Services.AddScoped<FunzioneWriteService>();
        // Funzioni membership.
        builder.Services.AddScoped<MembriRepository>();
        builder.Services.AddScoped<MembriWriteRepository>();
        builder.Services.AddScoped<IMembriWriteRepository>(sp => sp.GetRequiredService<MembriWriteRepository>());
        builder.Services.AddScoped<MembriWriteService>();
        builder.Services.AddScoped<FunzioneRiferimentiRepository>();
        // Articoli.
        builder.Services.AddScoped<ArticoloRepository>();
        builder.Services.AddScoped<ArticoloWriteRepository>();
        builder.Services.AddScoped<IArticoloWriteRepository>(sp => sp.GetRequiredService<ArticoloWriteRepository>());
        builder.Services.AddScoped<ArticoloWriteService>();
        // Eventi: read path and model write path.
        builder.Services.AddScoped<EventoRepository>();
        builder.Services.AddScoped<ModelloWriteRepository>();
        builder.Services.AddScoped<IModelloWriteRepository>(sp => sp.GetRequiredService<ModelloWriteRepository>());
        builder.Services.AddScoped<ModelloWriteService>();
        // Same two-registration pattern as the model repository.
        builder.Services.AddScoped<WorkflowWriteRepository>();
        builder.Services.AddScoped<IWorkflowWriteRepository>(sp => sp.GetRequiredService<WorkflowWriteRepository>());
        builder.Services.AddScoped<WorkflowWriteService>();
        builder.Services.AddScoped<ModelloFullWriteService>();
        // Capability URL tokens.
        builder.Services.AddScoped<QbwUrlTokenRepository>();
        builder.Services.AddScoped<IQbwUrlTokenRepository>(sp => sp.GetRequiredService<QbwUrlTokenRepository>());
        builder.Services.AddScoped<UrlTokenService>();
        builder.Services.AddScoped<ModelloQrPrintService>();
        // QR landing: anonymous payload resolution for a printed token.
        builder.Services.AddScoped<PublicInfoRepository>();
        builder.Services.AddScoped<IPublicInfoRepository>(sp => sp.GetRequiredService<PublicInfoRepository>());
        builder.Services.AddScoped<PublicInfoService>();
        builder.Services.AddScoped<IModelloReader, ModelloReader>();
        builder.Services.AddScoped<IWizardCdataReader, WizardCdataReader>();
        builder.Services.AddScoped<WizardService>();
        builder.Services.AddScoped<WizardUserResolver>();
        builder.Services.AddScoped<IWizardUserResolver>(sp => sp.GetRequiredService<WizardUserResolver>());
        builder.Services.AddScoped<WizardDataService>();
        builder.Services.AddScoped<WizardUploadGrant>();
        builder.Services.AddScoped<WizardDocumentsService>();
        builder.Services.AddScoped<IWizardEventoCreator, WizardEventoCreator>();
        // Checklist definitions.
        builder.Services.AddScoped<Syrilio.Checklist.ChecklistRepository>();
        builder.Services.AddScoped<ChecklistWriteRepository>();
        builder.Services.AddScoped<ChecklistWriteService>();

        // Organigramma.
        builder.Services.AddScoped<Syrilio.Organigrammi.OrganigrammaRepository>();
        builder.Services.AddScoped<Syrilio.Organigrammi.OrganigrammaWriteRepository>();
        builder.Services.AddScoped<Syrilio.Organigrammi.OrganigrammaWriteService>();

        // Progetti: the project / phase / activity module.
        builder.Services.AddScoped<ProgettiRepository>();
        builder.Services.AddScoped<ProgettiAccess>();
        builder.Services.AddScoped<ProgettiEditGate>();
        builder.Services.AddScoped<ProgettiWriteRepository>();
        builder.Services.AddScoped<ProgettoHeaderSideEffectsRepository>();
        builder.Services.AddScoped<ProgettoDeleteRepository>();
        // Phases.
        builder.Services.AddScoped<FasiWriteRepository>();
        builder.Services.AddScoped<FasiStructuralOpsRepository>();
        builder.Services.AddScoped<FasiWriteService>();
        builder.Services.AddScoped<RiesamiWriteRepository>();
        builder.Services.AddScoped<RiesamiWriteService>();
        // Interfacce.
        builder.Services.AddScoped<InterfacceFasiWriteRepository>();
        builder.Services.AddScoped<InterfacceFasiWriteService>();
        builder.Services.AddScoped<ProgettiWriteService>();
        builder.Services.AddScoped<InterfacceWriteRepository>();
        builder.Services.AddScoped<InterfacceWriteService>();
        // Project requirements (Requisiti).
        builder.Services.AddScoped<RequisitiWriteRepository>();
        builder.Services.AddScoped<RequisitiWriteService>();
        // Project activities (Attivita) write path.
        builder.Services.AddScoped<AttivitaWriteRepository>();
        builder.Services.AddScoped<AttivitaWriteService>();
        builder.Services.AddScoped<RegistrazioniProgettiRepository>();
        builder.Services.AddScoped<RegistrazioniAttivitaMassService>();
        // Project costs (Costi) write path.
        builder.Services.AddScoped<Syrilio.Progetti.CostiWriteRepository>();
        builder.Services.AddScoped<CostiWriteService>();
        // Project revenues (Ricavi) write path.
        builder.Services.AddScoped<RicaviWriteRepository>();
        builder.Services.AddScoped<RicaviWriteService>();
        // Project duplication.
        builder.Services.AddScoped<ProgettoDuplicationRepository>();
        builder.Services.AddScoped<ProgettoDuplicationService>();
        builder.Services.AddScoped<ProgettoDuplicaBozzaService>();
        // Altre anagrafiche: the Other-records module.
        builder.Services.AddScoped<AltreAnagraficheRepository>();
        builder.Services.AddScoped<AltraAnagraficaDuplicaService>();
        builder.Services.AddScoped<AltreAnagraficheMaintenanceRepository>();
        builder.Services.AddScoped<CespiteRuoliRepository>();
        builder.Services.AddScoped<AltreAnagraficheAccess>();
        builder.Services.AddScoped<InterventiRepository>();
        builder.Services.AddScoped<IInterventoChecklistCdataPermissions, InterventoChecklistCdataPermissions>();
        builder.Services.AddScoped<QappLaunchRepository>();
        builder.Services.AddScoped<QappLaunchService>();
        // The factory calls CreatePrimaryHandler again each time the pooled handler is rotated, by
        // default every two minutes.
        builder.Services.AddHttpClient("qapp")
            .ConfigurePrimaryHttpMessageHandler(QappHttpClient.CreatePrimaryHandler);
        builder.Services.AddScoped<QappHttpClient>();
        builder.Services.AddScoped<AppManQAppDeletion>();
        builder.Services.AddScoped<QappCommandRepository>();
        builder.Services.AddScoped<QappHookContextRepository>();
        builder.Services.AddScoped<QappHookContextResolver>();
        builder.Services.AddScoped<QappCommandService>();
        builder.Services.AddScoped<QappModuleGate>();
        builder.Services.AddScoped<QappDataRepository>();
        // Cruscotti module (Dashboards).
        builder.Services.AddScoped<CruscottiRepository>();
        builder.Services.AddScoped<CruscottoQueryService>();
        builder.Services.AddScoped<Syrilio.Consultazioni.ConsultazioneMetadataRepository>();
        builder.Services.AddScoped<Syrilio.Consultazioni.ConsultazioneQueryService>();
        builder.Services.AddScoped<ConsultazioneFilterRepository>();

        // Dashboard QApp embed.
        builder.Services.AddScoped<CruscottoQappRepository>();
        builder.Services.AddScoped<CruscottoQappService>();
        builder.Services.AddScoped<CruscottoAccessService>();
        // Chart exports for the Cruscotti.
        builder.Services.AddScoped<CruscottoChartImageService>();
        builder.Services.AddScoped<CruscottiWriteRepository>();
        builder.Services.AddScoped<CruscottoWriteService>();
        // Rubrica module.
        builder.Services.AddScoped<RubricaRepository>();
        builder.Services.AddScoped<RubricaAccessService>();
        builder.Services.AddScoped<MessaggiRepository>();
        builder.Services.AddScoped<MessageDocumentReadLog>();

        // CDATA browser data.
        builder.Services.AddScoped<CdataModuleLabel>();
        builder.Services.AddScoped<CdataLookupRepository>();
        builder.Services.AddScoped<CdataRepository>();
        builder.Services.AddScoped<CdataWriteRepository>();
        builder.Services.AddScoped<CdataWriteService>();
        builder.Services.AddScoped<CdataHistoryRepository>();
        builder.Services.AddScoped<ContattoRepository>();
        builder.Services.AddScoped<ContattiWriteRepository>();
        builder.Services.AddScoped<ContattiWriteService>();

        // Dynamic menu resolver.
        builder.Services.AddScoped<MenuRepository>();

        // Open Module bearer authentication and services.
        builder.Services.AddScoped<TokenRepository>();
        // TokenRepository and INgtTokenAuthenticator share one instance per request.
        builder.Services.AddScoped<INgtTokenAuthenticator>(sp => sp.GetRequiredService<TokenRepository>());
        builder.Services.AddScoped<OpenModuleService>();
        // Per-user integration preferences.
        builder.Services.AddScoped<UserOptionsRepository>();
        // UserOptions QVM lookup client: no auto-redirect.
        builder.Services.AddHttpClient("UserOptionsQvm", c => c.Timeout = TimeSpan.FromSeconds(22))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });

        builder.Services.AddScoped<QvmBasicAuthenticator>();
        // Singleton: it lives for the whole process and must not take scoped services such as the
        // repositories registered here.
        builder.Services.AddSingleton<IQvmCommandRunner, QvmCommandRunner>();

        // Upgrade: RTF -> HTML and diagram XML migrations, run by a background service
        // unless DisableOneWayUpgrader is set.
        builder.Services.AddSingleton<UpgradeState>();
        builder.Services.AddSingleton<IRtfToHtmlConverter, RtfHtmlConverter>();
        builder.Services.AddSingleton<IDiagramXmlMigrator, DiagramXmlMigrator>();
        builder.Services.AddScoped<RtfUpgradeRepository>();
        builder.Services.AddScoped<DiagramUpgradeRepository>();
        builder.Services.AddScoped<ProgressRepository>();
        builder.Services.AddScoped<UpgradeRunner>();
        // A missing key reads as false, so the upgrader runs by default. The flag is read once
        // here, and changing it in a reloaded file has no effect until restart.
        if (!builder.Configuration.GetValue<bool>("DisableOneWayUpgrader"))
        {
            builder.Services.AddHostedService<UpgradeBackgroundService>();
        }

        // Calendar data sources.
        builder.Services.AddScoped<IImpegnoSource, PromemoriaSource>();
        builder.Services.AddScoped<IImpegnoSource, MemosSource>();
        builder.Services.AddScoped<IImpegnoSource, EventiDisposizioniSource>();
        builder.Services.AddScoped<IImpegnoSource, EventiNotificheSource>();
        builder.Services.AddScoped<IImpegnoSource, PrgAttivitaSource>();
        builder.Services.AddScoped<IImpegnoSource, PrgCostiSource>();
        builder.Services.AddScoped<IImpegnoSource, PrgNotificheFasiSource>();
        builder.Services.AddScoped<IImpegnoSource, ValutazioniNotificheSource>();
        builder.Services.AddScoped<IImpegnoSource, InterventiStraordinariSource>();
        builder.Services.AddScoped<IImpegnoSource, InterventiProgrammatiSource>();
        builder.Services.AddScoped<IImpegnoSource, InterventiAdvSource>();
        builder.Services.AddScoped<IImpegnoSource, QAppSource>();
        builder.Services.AddScoped<ImpegniService>();
        builder.Services.AddScoped<CalendarOptionsRepository>();
        // Shared calendar and Gantt filter catalogs.
        builder.Services.AddScoped<CalendarFiltersRepository>();
        builder.Services.AddScoped<CalendarGanttRepository>();
        // Shared calendar privilege block.
        builder.Services.AddScoped<CalendarPrivilegesRepository>();
        builder.Services.AddScoped<CalendarWriteAccess>();
        builder.Services.AddScoped<DisposizioneDettaglioRepository>();
        builder.Services.AddScoped<CalendarMoveRepository>();
        builder.Services.AddScoped<MemoWriteRepository>();
        builder.Services.AddScoped<AttivitaConfermaRepository>();
        builder.Services.AddScoped<ModuleNameRepository>();
        builder.Services.AddScoped<EventoPreviewRepository>();
        builder.Services.AddScoped<Syrilio.Evento.DisposizioneScopeFilter>();
        builder.Services.AddScoped<Syrilio.Evento.HiddenClassGate>();
        builder.Services.AddScoped<Syrilio.Evento.EventoVisibleFilter>();
        builder.Services.AddScoped<Syrilio.Evento.ModelloVisibleFilter>();
        builder.Services.AddScoped<EventoClassGate>();
        builder.Services.AddScoped<Syrilio.Evento.ModelloClassVisibleFilter>();
        // Record open gate.
        builder.Services.AddScoped<RecordOpenGate>(sp => new RecordOpenGate(
            sp.GetRequiredService<IDbConnectionFactory>(),
            sp.GetRequiredService<Syrilio.Evento.HiddenClassGate>(),
            () => sp.GetRequiredService<CurrentUser>().RequireUser().Id,
            () => sp.GetRequiredService<VisibilityContextFactory>().Create()));
        builder.Services.AddScoped<RecordOpenFilter>();
        builder.Services.AddScoped<Syrilio.Evento.DisposizioneCloseGate>();
        // Calendar palette.
        builder.Services.AddScoped(sp => CalendarPalette.Load(
            sp.GetRequiredService<IDbConnectionFactory>()));

        // Localita (country/region/municipality picker data).
        builder.Services.AddScoped<LocalitaRepository>();
        builder.Services.AddScoped<RiferimentiRepository>();
        builder.Services.AddScoped<RiferimentiWriteRepository>();
        builder.Services.AddScoped<RiferimentiWriteService>();
        builder.Services.AddScoped<RiferimentiLookupRepository>();

        builder.Services.AddScoped<PromemoriaRepository>();
        builder.Services.AddScoped<PromemoriaWriteRepository>();
        builder.Services.AddScoped<PromemoriaWriteService>();

        // Documenti.
        builder.Services.AddScoped<DocumentiRepository>();
        builder.Services.AddScoped<DocAltriFileWriteRepository>();
        builder.Services.AddScoped<DocumentiWriteService>();
        builder.Services.AddScoped<DocArchivioRepository>();

        builder.Services.AddScoped<EstrattiRepository>();

        // Preferiti.
        builder.Services.AddScoped<PreferitiRepository>();
        builder.Services.AddScoped<PreferitiAccess>();
        builder.Services.AddScoped<DocumentiAccess>();
        builder.Services.AddScoped<DocImportRepository>();

        // Risorse economiche.
        builder.Services.AddScoped<FoglioCalcoloRepository>();
        builder.Services.AddScoped<Syrilio.Checklist.ChecklistRepository>();
        builder.Services.AddScoped<FoglioCalcoloWriteService>();

        // Collegati.
        builder.Services.AddScoped<CollegatiRepository>();
        builder.Services.AddScoped<CollegatiWriteService>();

        builder.Services.AddScoped<EventiRepository>();
        // Eventi module write path.
        builder.Services.AddScoped<EventiWriteRepository>();
        builder.Services.AddScoped<IEventiWriteRepository>(sp => sp.GetRequiredService<EventiWriteRepository>());
        builder.Services.AddScoped<EventiWriteService>();
        builder.Services.AddScoped<Syrilio.Evento.CostiWriteRepository>();
        builder.Services.AddScoped<DisposizioniWriteRepository>();
        builder.Services.AddScoped<EventoDeleteService>();
        // Event creation.
        builder.Services.AddScoped<EventoChildSpawner>();
        builder.Services.AddScoped<EventoCreationRepository>(sp => new EventoCreationRepository(
            sp.GetRequiredService<DisposizioniWriteRepository>()));
        builder.Services.AddScoped<EventoCreationService>();
        builder.Services.AddScoped<EventoDuplicaService>();
        builder.Services.AddScoped<DuplicaSeedBuilder>();
        builder.Services.AddScoped<SourceRefResolver>();
        builder.Services.AddScoped<EventoCreationLookupsRepository>();
        builder.Services.AddScoped<EventoWebStartService>();
        builder.Services.AddScoped<CollegamentiRepository>();
        builder.Services.AddScoped<IstruzioniRepository>();
        // EF Core context on the resolved connection string.
        builder.Services.AddDbContext<SyrilioDbContext>(o =>
            o.UseSqlServer(ConnectionStringResolver.Resolve(builder.Configuration), s =>
                s.UseCompatibilityLevel(120)));

        // Service registrations end here, because the collection is read-only after Build. What
        // follows is the request pipeline, and its order matters.
        var app = builder.Build();

        // LAN direct connections; see QvmLanEndpoint.
        app.Use(QvmLanEndpoint.RestrictDirectLanRequests);

        // This sits ahead of forwarded headers, compression, rate limiting, CORS, licensing and
        // session, so any response it produces itself skips all of them.
        app.Use(OpsMetricsEndpoint.Invoke);

        // The LAN restriction and the metrics endpoint above run before this, so they see the raw
        // connection address and scheme. Everything from here on sees the values taken from
        // X-Forwarded-For and X-Forwarded-Proto, including the per-address rate-limit partitions.
        app.UseForwardedHeaders();
        app.UseResponseCompression();
        app.UseRateLimiter();

        // HSTS in production only.
        if (app.Environment.IsProduction())
        {
            app.UseHsts();
        }

        // Only exceptions from middleware registered after this line, and from the controllers,
        // reach ApiExceptionHandler. The LAN restriction, metrics, forwarded-headers, compression
        // and rate-limiter steps above run outside it.
        app.UseExceptionHandler();

        // CORS runs before the middleware below so preflights are answered here.
        app.UseCors("syrilio");

        // Licensing boundary, behind CORS and in front of every controller route.
        app.Use(QwebLeaseMiddleware.Invoke);

        // Middleware before this line, including the licence lease check, runs before an endpoint
        // is chosen and cannot read endpoint metadata.
        app.UseRouting();
        // This runs after UseRouting, so the endpoint is already selected here and named policies
        // attached to it, such as "public", can be applied.
        app.UseRateLimiter();
        // This sits after routing and before the gates that read the session user. Moving it below
        // them leaves them without a session.
        app.UseSession();

        // After UseSession so the gate can read the session's user.
        app.Use(ActiveUserGate.Invoke);
        // This runs after ActiveUserGate, with the session already loaded.
        app.Use(LicenceSeatsMiddleware.Invoke);

        // Open Module bearer middleware.
        app.UseOpenModule();

        // This must precede UseStaticFiles. It only rewrites a directory request such as "/" to
        // "/index.html" and leaves the serving to the next middleware.
        app.UseDefaultFiles();
        var staticFileOptions = new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // Fresh index.html every navigation or the user ends up on a stale shell.
                if (ctx.File.Name.Equals("index.html", StringComparison.OrdinalIgnoreCase))
                {
                    // Only index.html is marked uncacheable; other files keep the default caching
                    // headers.
                    ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                }
            }
        };
        // Static files are served after the session, ActiveUserGate, seat check and Open Module
        // middleware, so every asset request passes through those first.
        app.UseStaticFiles(staticFileOptions);

        // Legacy event links; must run before MapFallbackToFile.
        LegacyEventLinkEndpoint.MapLegacyEventLink(app);

        app.MapControllers();

        // This shares staticFileOptions, so the shell served for client-side routes also gets
        // no-cache. The fallback has the lowest priority, so controller routes win. It also skips
        // paths whose last segment looks like a file name, so a missing asset returns 404 instead
        // of the shell.
        app.MapFallbackToFile("index.html", staticFileOptions);

        app.Run();
    }

}
