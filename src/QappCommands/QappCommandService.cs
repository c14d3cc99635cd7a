/*
 * Lists and runs QApp commands for a user in a given context. Each entry point loads the user's
 * commands for a module from the repository, parses their parameter JSON, and filters them with
 * the domain rule classes. Run, LaunchUrl and TabUrl first go through a resolve step (Resolve or
 * ResolvePt), which rejects commands that don't fit the request's destination, record or selection
 * and returns the row, its parameters and a main identifier. Only then are handler calls made in
 * mode A or N, and each call mints its own token. The close-disposition checks use the hook
 * resolver, take the first candidate command for a fixed hook name and run its A/N checks.
 */
using Syrilio.Common;
using Syrilio.QappCommands.Domain;
using Syrilio.QappData;
using Syrilio.QappLaunch;

namespace Syrilio.QappCommands;

/// <summary>
/// Elenca e lancia i comandi QApp sui quali l'utente ha il permesso, e orchestra la
/// catena <c>A</c> → <c>N</c> → browser/popup. Le regole pure stanno in <see cref="Domain.QappCommandGate"/>
/// e nelle altre regole del dominio.
/// </summary>
public class QappCommandService
{
    /// <summary>Destinazioni visibili con il solo permesso di lettura.</summary>
    private static readonly QappGateContext RcGate = new("RC", null, true);
    /// <summary>
    /// Gates for the IC destination and the TA list. Like RcGate, they carry no filter id and pass
    /// true as the third argument, which the generic List path fills with ctx.IsCalendar.
    /// </summary>
    private static readonly QappGateContext IcGate = new("IC", null, true);
    private static readonly QappGateContext TaListGate = new("TA", null, true);

    /// <summary>
    /// Group values sent in the DTO. List sorts GroupScheda entries before every other group.
    /// </summary>
    private const string GroupScheda = "scheda";
    private const string GroupStrumenti = "strumenti";

    /// <summary>Causa comune degli errori di conferma della QApp.</summary>
    private const string AskPermissionDenied = "La QApp non consente l'apertura.";

    /// <summary>Risposta quando la scheda non ha QApp.</summary>
    private static readonly QappTabsDto NoTabs = new([], []);

    /// <summary>
    /// _repo supplies command rows, filter ids and record lookups. _tokens mints the login tokens.
    /// _qapp makes the handler calls and pings. _data returns stored link and calendar rows. _hooks
    /// turns a context into a hook context.
    /// </summary>
    private readonly QappCommandRepository _repo;
    private readonly QappLaunchRepository _tokens;
    private readonly QappHttpClient _qapp;
    private readonly QappDataRepository _data;
    private readonly QappHookContextResolver _hooks;

    /// <summary>Crea il servizio dei comandi QApp con le dipendenze richieste.</summary>
    public QappCommandService(
        QappCommandRepository repo,
        QappLaunchRepository tokens,
        QappHttpClient qapp,
        QappDataRepository data,
        QappHookContextResolver hooks)
    {
        _repo = repo;
        _tokens = tokens;
        _qapp = qapp;
        _data = data;
        _hooks = hooks;
    }

    /// <summary>
    /// Comandi su cui l'utente corrente ha il permesso e che sono visibili nella destinazione richiesta:
    /// prima quelli di scheda, poi quelli degli strumenti, ciascun gruppo nell'ordine di lettura.
    /// </summary>
    /// <param name="destination">Destinazione; <c>RC</c>, <c>IC</c>, <c>TA</c> e <c>CH</c> hanno un elenco dedicato.</param>
    public virtual IReadOnlyList<QappCommandDto> List(int userId, QappContext ctx, string destination)
    {
        // Dedicated destinations return early. Every other value goes through the generic gate
        // below, which uses the record's filter id.
        if (destination == "RC") return ListRc(userId, ctx);
        if (destination == "IC") return ListIc(userId, ctx);
        if (destination == "TA") return ListTa(userId, ctx);
        if (destination == "CH") return ListHook(userId, ctx);

        // FilterIdOf is null in the calendar and on a new record, so in those cases the gate sees
        // no filter.
        var gate = new QappGateContext(destination, FilterIdOf(ctx), ctx.IsCalendar);
        // Each row's parameters are parsed once and kept beside the row. On a new record only tool
        // commands survive, unless QappDocumentiRules lets every group through for this kord. The
        // index is taken after filtering, so ThenBy keeps repository order inside each group: rows
        // [tools X, scheda Y, tools Z] become [Y, X, Z].
        return _repo.ListForModule(userId, ctx.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappCommandGate.IsVisible(x.row, x.parameters, gate))
            .Where(x => !ctx.IsNewRecord || x.parameters.ShowInTools || QappDocumentiRules.ListsEveryGroupWithoutRecord(ctx.Kord))
            .Select((x, index) => (index, dto: ToDto(x.row, x.parameters)))
            .OrderBy(x => x.dto.Group == GroupScheda ? 0 : 1)
            .ThenBy(x => x.index)
            .Select(x => x.dto)
            .ToList();
    }

    /// <summary>Comandi sulle righe dei collegamenti QApp del record.</summary>
    private IReadOnlyList<QappCommandDto> ListRc(int userId, QappContext ctx)
    {
        // Link-row commands need an existing, non-calendar record on a host kord. Otherwise the
        // menu is empty rather than an error.
        if (ctx.IsCalendar || ctx.IsNewRecord || !QappRcRules.IsHostKord(ctx.Kord)) return [];

        // Keeps only commands that pass RcGate and that the parameters mark as RC commands, in
        // repository order, with the group taken from ShowInTools.
        return _repo.ListForModule(userId, ctx.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappCommandGate.IsVisible(x.row, x.parameters, RcGate) && QappRcRules.IsRcCommand(x.parameters))
            .Select(x => ToDto(x.row, x.parameters))
            .ToList();
    }

    /// <summary>Comandi sugli impegni del calendario, visibili a sola lettura.</summary>
    private IReadOnlyList<QappCommandDto> ListIc(int userId, QappContext ctx)
    {
        // Outside the calendar the IC list is empty.
        if (!ctx.IsCalendar) return [];

        return _repo.ListForModule(userId, ctx.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappCommandGate.IsVisible(x.row, x.parameters, IcGate) && QappIcRules.IsIcCommand(x.parameters))
            .Select(x => ToDto(x.row, x.parameters))
            .ToList();
    }

    /// <summary>
    /// Comandi dell'albero, con i filtri a cui ciascuno si applica. Senza albero il menu e' vuoto.
    /// </summary>
    private IReadOnlyList<QappCommandDto> ListTa(int userId, QappContext ctx)
    {
        if (ctx.IsCalendar || !QappTaRules.IsTreeKord(ctx.Kord)) return [];

        // Each DTO gets the filter ids parsed from the row's Filter column, because the TA gate
        // itself carries no filter id.
        return _repo.ListForModule(userId, ctx.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappCommandGate.IsVisible(x.row, x.parameters, TaListGate))
            .Select(x => ToDto(x.row, x.parameters) with { FilterIds = QappTaRules.FilterIds(x.row.Filter) })
            .ToList();
    }

    /// <summary>
    /// Comandi dell'hook richiesto che l'utente puo' eseguire. Il comando sara' ri-verificato
    /// al lancio.
    /// </summary>
    private IReadOnlyList<QappCommandDto> ListHook(int userId, QappContext ctx)
    {
        // Rejects a recognised non-run hook before any repository access.
        RequireRunHook(ctx);
        var hook = _hooks.Resolve(ctx);
        // Commands are read for the hook's kord, which can differ from ctx.Kord, and kept only if
        // they are candidates for the hook and granted on the hook's filter id. Every entry goes
        // into the tools group with no styles, and its caption comes from QappHookRules rather
        // than from the row.
        return _repo.ListForModule(userId, hook.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappHookRules.IsCandidate(x.row, x.parameters, hook.Hook, hook.Kord) &&
                        QappHookRules.IsGranted(x.row, x.parameters, hook.FilterId))
            .Select(x => new QappCommandDto(
                x.row.Id,
                QappHookRules.Caption(x.row),
                x.row.QappName,
                x.row.HasIcon,
                x.row.Sequence,
                GroupStrumenti,
                x.parameters.RequireConfirmation,
                x.row.IdApplicazione,
                [],
                null))
            .ToList();
    }

    /// <summary>
    /// Throws only when the hook canonicalises to a non-null value that is not a run hook; a null
    /// canonical hook passes. Used both when listing and when resolving CH commands.
    /// </summary>
    private static void RequireRunHook(QappContext ctx)
    {
        var hook = QappHookRules.Canonical(ctx.Hook);
        if (hook is not null && !QappHookRules.IsRunHook(hook))
            throw ApiException.Validation("hook", "Hook QApp non eseguibile come comando.");
    }

    /// <summary>
    /// Maps a row to its list DTO: ShowInTools picks the group, and FilterIds stays null unless
    /// ListTa replaces it.
    /// </summary>
    private static QappCommandDto ToDto(QappCommandRow row, CmdParams parameters) => new(
        Id: row.Id,
        Caption: row.Caption,
        QappName: row.QappName,
        HasIcon: row.HasIcon,
        Sequence: row.Sequence,
        Group: parameters.ShowInTools ? GroupStrumenti : GroupScheda,
        RequireConfirmation: parameters.RequireConfirmation,
        IdApplicazione: row.IdApplicazione,
        Styles: parameters.Styles,
        FilterIds: null);

    /// <summary>
    /// Esegue i passi del piano del comando: <c>A</c>, <c>N</c>, popup e browser. Ogni chiamata e ogni
    /// pagina usa un token fresco.
    /// </summary>
    public virtual async Task<QappRunOutcome> Run(int userId, int commandId, QappContext ctx, CancellationToken ct)
    {
        // Resolve validates the command and the context. mainIdOf is invoked right after, so its
        // own checks, such as the calendar user and slot, fail before the first handler call.
        var (row, parameters, mainIdOf) = Resolve(userId, commandId, ctx);
        var mainId = mainIdOf();
        // The planner chooses the steps and the refresh flag. Steps run in plan order, and a later
        // step overwrites the outputs of an earlier one.
        var plan = QappRunPlanner.Plan(parameters);
        string? message = null;
        string? error = null;
        string? browserUrl = null;
        string? downloadUrl = null;
        QappPopup? popup = null;
        foreach (var step in plan.Steps)
        {
            switch (step)
            {
                case QappRunStep.AskPermission:
                {
                    // A refused A ends the run at once: the first flag is true and there is no
                    // popup, browser or download. Here Decide gets null as its second argument,
                    // while LaunchUrl and TabUrl pass AskPermissionDenied.
                    var ask = QappAskRules.Decide(await Call(row, parameters, mainId, userId, "A", ct), null);
                    if (!ask.Proceed)
                        return new QappRunOutcome(true, ask.Message, ask.ErrorMessage, null, null, null, false);
                    break;
                }
                case QappRunStep.SilentCall:
                {
                    var call = await Call(row, parameters, mainId, userId, "N", ct);
                    // A download URL returned by the N call must resolve against the QApp's own
                    // web URL through SameOriginUrl. When it does, any message or error from this
                    // step is dropped.
                    if (!string.IsNullOrWhiteSpace(call.DownloadUrl))
                    {
                        var uri = QappEndpoint.SameOriginUrl(row.WebUrl, call.DownloadUrl)
                            ?? throw ApiException.Validation("qapp", "La QApp ha restituito un indirizzo di download non valido.");
                        downloadUrl = uri.AbsoluteUri;
                        message = null;
                        error = null;
                    }
                    else
                    {
                        // The message wins: the error is kept only when the message is empty, so
                        // this step leaves at most one of the two set.
                        message = string.IsNullOrEmpty(call.Message) ? null : call.Message;
                        error = message is null && !string.IsNullOrEmpty(call.ErrorMessage) ? call.ErrorMessage : null;
                    }
                    break;
                }
                case QappRunStep.Popup:
                    // Cancellation is checked by hand because the popup and browser steps make no
                    // awaited call.
                    ct.ThrowIfCancellationRequested();
                    // Popup size falls back to 600 wide and 800 high when the parameters give zero
                    // or a negative value. The last argument is the origin of the QApp's web URL.
                    popup = new QappPopup(
                        QappEndpoint.LoginUrl(row.WebUrl, _tokens.MintToken(userId), parameters.UrlCommand, mainId, true),
                        parameters.Width > 0 ? parameters.Width : 600,
                        parameters.Height > 0 ? parameters.Height : 800,
                        parameters.Modal, parameters.ForbidClosure,
                        QappEndpoint.Origin(row.WebUrl));
                    break;
                case QappRunStep.Browser:
                    ct.ThrowIfCancellationRequested();
                    // Same login URL builder as the popup step, with the last flag false where the
                    // popup passes true. It also mints a separate token.
                    browserUrl = QappEndpoint.LoginUrl(row.WebUrl, _tokens.MintToken(userId), parameters.UrlCommand, mainId, false);
                    break;
            }
        }
        // Reaching this point means no A step refused. The first flag is false and Refresh comes
        // from the plan.
        return new QappRunOutcome(false, message, error, popup, browserUrl, downloadUrl, plan.Refresh);
    }

    /// <summary>
    /// Stessa verifica di <see cref="Run"/> per un comando con uscita popup; restituisce l'URL della pagina
    /// della QApp intestato a un token fresco, dopo l'eventuale <c>A</c>.
    /// </summary>
    public virtual async Task<string> LaunchUrl(int userId, int commandId, QappContext ctx, CancellationToken ct)
    {
        var (row, parameters, mainIdOf) = Resolve(userId, commandId, ctx);
        // Only commands whose plan contains a popup step can be launched here. Any other command
        // is reported as not found.
        if (!QappRunPlanner.Plan(parameters).Steps.Contains(QappRunStep.Popup))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        var mainId = mainIdOf();
        // The A check runs only when AskForPermission is set. A refusal throws a validation error
        // carrying the message, or the error message when there is no message.
        if (parameters.AskForPermission)
        {
            var decision = await Call(row, parameters, mainId, userId, "A", ct);
            var ask = QappAskRules.Decide(decision, AskPermissionDenied);
            if (!ask.Proceed) throw ApiException.Validation("qapp", ask.Message ?? ask.ErrorMessage);
        }
        ct.ThrowIfCancellationRequested();
        // Mints a new token, separate from the one used by the A call.
        return QappEndpoint.LoginUrl(row.WebUrl, _tokens.MintToken(userId), parameters.UrlCommand, mainId, true);
    }

    /// <summary>Verifica di chiusura della disposizione.</summary>
    public virtual async Task<QappCloseCheckDto> CheckChiudiDisposizione(int userId, QappContext ctx, CancellationToken ct)
    {
        // The hook context is resolved with the hook name forced to the confirmation hook,
        // whatever ctx carried.
        var hook = _hooks.Resolve(ctx with { Hook = "ChiudiDisposizioneConfirmation" });
        var rows = CloseCheckRows(userId, hook);
        var notices = new List<string>();
        // The display check runs first. If its verdict is not allowed, the method returns
        // not-allowed with the display QApp's name and the verdict's error, and the confirmation
        // is never evaluated.
        var (display, verdict) = await DisplayVerdict(rows, hook, userId, ct);
        if (verdict is not null)
        {
            if (verdict.Notice is not null) notices.Add(verdict.Notice);
            if (!verdict.Allowed)
                return new QappCloseCheckDto(false, display.row.QappName, null, notices, verdict.ErrorMessage);
        }
        // Only the first candidate for the confirmation hook is used. When there is none, the
        // tuple's row is null and the result is allowed with no question.
        var confirmation = rows.FirstOrDefault(x =>
            QappHookRules.IsCandidate(x.row, x.parameters, "ChiudiDisposizioneConfirmation", hook.Kord));
        string? question = null;
        if (confirmation.row is not null)
        {
            var granted = QappHookRules.IsGranted(confirmation.row, confirmation.parameters, hook.FilterId);
            // When not granted, no handler call is made and both answers are null. Confirmation
            // still receives the grant flag and decides from it.
            var (ask, call) = granted
                ? await CheckCalls(confirmation.row, confirmation.parameters, hook.MainId, userId, ct)
                : default;
            var result = QappCloseCheck.Confirmation(true, granted, confirmation.parameters, ask, call);
            if (result.Notice is not null) notices.Add(result.Notice);
            question = result.Question;
        }
        // Notices are returned in order: the display notice first, then the confirmation notice.
        return new QappCloseCheckDto(true, null, question, notices, null);
    }

    /// <summary>
    /// Verifica di visualizzazione del pulsante di chiusura della disposizione.
    /// </summary>
    public virtual async Task<QappDisplayDto> DisplayChiudiDisposizione(int userId, QappContext ctx, CancellationToken ct)
    {
        // With no display command the verdict is null and the button is shown. Only an explicit
        // Allowed of false hides it.
        var hook = _hooks.Resolve(ctx with { Hook = "DisplayChiudiDisposizione" });
        var (_, display) = await DisplayVerdict(CloseCheckRows(userId, hook), hook, userId, ct);
        return new QappDisplayDto(display?.Allowed != false);
    }

    /// <summary>Comandi del modulo dell'hook con i loro parametri letti.</summary>
    private List<(QappCommandRow row, CmdParams parameters)> CloseCheckRows(int userId, QappHookContext hook)
        => _repo.ListForModule(userId, hook.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .ToList();

    /// <summary>
    /// Verdetto del primo comando che dichiara l'hook di visualizzazione, se presente.
    /// </summary>
    private async Task<((QappCommandRow row, CmdParams parameters) Display, QappDisplayVerdict? Verdict)> DisplayVerdict(
        List<(QappCommandRow row, CmdParams parameters)> rows,
        QappHookContext hook,
        int userId,
        CancellationToken ct)
    {
        // FirstOrDefault on a list of tuples yields a default tuple, so a missing command shows up
        // as a null row.
        var display = rows.FirstOrDefault(x =>
            QappHookRules.IsCandidate(x.row, x.parameters, "DisplayChiudiDisposizione", hook.Kord));
        if (display.row is null) return (display, null);
        var granted = QappHookRules.IsGranted(display.row, display.parameters, hook.FilterId);
        // An ungranted command skips the handler calls, and Display decides with null answers.
        var (ask, call) = granted
            ? await CheckCalls(display.row, display.parameters, hook.MainId, userId, ct)
            : default;
        return (display, QappCloseCheck.Display(true, granted, display.parameters, ask, call));
    }

    /// <summary>
    /// Runs the A and N checks planned for a hook command and returns their answers. An empty plan
    /// returns two nulls. An invalid web URL makes no call and puts a failure answer in the A slot
    /// when A is planned, otherwise in the N slot. Any A decision other than Proceed stops before
    /// N.
    /// </summary>
    private async Task<(QappAnswer? Ask, QappAnswer? Call)> CheckCalls(
        QappCommandRow row,
        CmdParams parameters,
        string mainId,
        int userId,
        CancellationToken ct)
    {
        var steps = QappCloseCheck.Plan(parameters);
        if (steps.Count == 0) return (null, null);
        if (QappEndpoint.Origin(row.WebUrl) is null)
        {
            var invalid = QappAnswer.Failure("La QApp «" + row.QappName + "» non ha un indirizzo web valido.");
            return steps.Contains(QappCheckStep.Ask) ? (invalid, null) : (null, invalid);
        }
        QappAnswer? ask = null;
        if (steps.Contains(QappCheckStep.Ask))
        {
            ask = await Call(row, parameters, mainId, userId, "A", ct);
            if (ask.Decision != QappDecision.Proceed) return (ask, null);
        }
        var call = steps.Contains(QappCheckStep.Call)
            ? await Call(row, parameters, mainId, userId, "N", ct)
            : null;
        return (ask, call);
    }

    /// <summary>Schede QApp visibili sul record, con lo stato di ciascuna.</summary>
    public virtual async Task<QappTabsDto> Tabs(int userId, QappContext ctx, CancellationToken ct)
    {
        // Tabs exist only on non-calendar host kords. Other contexts get the shared empty result.
        if (ctx.IsCalendar || !QappTabRules.IsHostKord(ctx.Kord)) return NoTabs;

        var filterId = FilterIdOf(ctx);
        // The PT gate uses the record's filter id and false for the calendar flag, since the
        // calendar case has already returned.
        var gate = new QappGateContext("PT", filterId, false);
        var visible = _repo.ListForModule(userId, ctx.Kord)
            .Select(row => (row, parameters: CmdParamsReader.Read(row.CmdParamsJson)))
            .Where(x => QappCommandGate.IsVisible(x.row, x.parameters, gate) && QappTabRules.IsPtCommand(x.parameters))
            .Select(x => (x.row, x.parameters))
            .ToList();
        if (visible.Count == 0) return NoTabs;

        // The main id is computed once and shared by every A call in this request.
        var mainId = MainIdOf(ctx, filterId);
        // One ping per application id: the first visible command of an application starts the
        // ping, and later commands of the same application reuse its task. An application whose
        // web URL yields no P handler URI gets no entry.
        var pings = new Dictionary<int, Task<QappPing>>();
        foreach (var (row, _) in visible)
            if (!pings.ContainsKey(row.IdApplicazione) && QappEndpoint.HandlerUri(row.WebUrl, "", "", "", "P") is not null)
                pings[row.IdApplicazione] = _qapp.PingAsync(row.QappName, QappEndpoint.HandlerUri(row.WebUrl, "", "", "", "P")!, row.Id, ct);

        // Probes run concurrently, and each awaits its application's shared ping. An A call is
        // made only when the ping succeeded and the command asks for permission. A command with no
        // ping becomes a shown tab in state unavailable, with an error message.
        var probes = await Task.WhenAll(visible.Select(async x =>
        {
            if (!pings.TryGetValue(x.row.IdApplicazione, out var pending))
                return (x.row, new QappTabProbe(true, "unavailable", "La QApp «" + x.row.QappName + "» non ha un indirizzo web valido.", null));
            var ping = await pending;
            var ask = ping.Ok && x.parameters.AskForPermission
                ? await Call(x.row, x.parameters, mainId, userId, "A", ct)
                : null;
            return (x.row, QappTabRules.Decide(x.row.QappName, ping, x.parameters.AskForPermission, ask));
        }));

        // Task.WhenAll keeps input order, so tabs and notices follow repository order. A hidden
        // probe can still contribute a notice.
        var tabs = probes.Where(p => p.Item2.Show)
            .Select(p => new QappTabDto(p.row.Id, p.row.Caption, p.row.QappName, p.row.HasIcon, p.row.Sequence, p.Item2.State, p.Item2.ErrorMessage))
            .ToList();
        var notices = probes.Where(p => p.Item2.Notice is not null)
            .Select(p => new QappTabNoticeDto(p.row.Id, p.row.Caption, p.Item2.Notice!))
            .ToList();
        return new QappTabsDto(tabs, notices);
    }

    /// <summary>
    /// Stessa verifica permessi dell'elenco delle schede, eventuale <c>A</c> e un token fresco per la pagina.
    /// </summary>
    public virtual async Task<QappTabOpenDto> TabUrl(int userId, int commandId, QappContext ctx, CancellationToken ct)
    {
        // ResolvePt repeats the checks made by Tabs, so a command the tab list would not show
        // cannot be opened by its id.
        var (row, parameters, mainId) = ResolvePt(userId, commandId, ctx);
        if (parameters.AskForPermission)
        {
            var ask = QappAskRules.Decide(
                await Call(row, parameters, mainId, userId, "A", ct), AskPermissionDenied);
            // A refusal returns no URL and carries the message and error instead of throwing,
            // unlike LaunchUrl.
            if (!ask.Proceed) return new QappTabOpenDto(null, ask.Message, ask.ErrorMessage);
        }
        ct.ThrowIfCancellationRequested();
        return new QappTabOpenDto(
            QappEndpoint.LoginUrl(row.WebUrl, _tokens.MintToken(userId), parameters.UrlCommand, mainId, true), null, null);
    }

    /// <summary>
    /// Resolves a PT command for opening. It requires a non-calendar host kord, a row found for the
    /// user on this kord, PT parameters, PT visibility with the record's filter id, and a valid web
    /// origin. Each failure before the origin check is a not-found error. The main id is computed
    /// here rather than deferred.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, string mainId) ResolvePt(int userId, int commandId, QappContext ctx)
    {
        if (ctx.IsCalendar || !QappTabRules.IsHostKord(ctx.Kord)) throw ApiException.NotFound("Comando QApp non disponibile.");
        var row = _repo.Find(userId, commandId);
        if (row is null || row.KordId != ctx.Kord) throw ApiException.NotFound("Comando QApp non disponibile.");
        var parameters = CmdParamsReader.Read(row.CmdParamsJson);
        var filterId = FilterIdOf(ctx);
        if (!QappTabRules.IsPtCommand(parameters) ||
            !QappCommandGate.IsVisible(row, parameters, new QappGateContext("PT", filterId, false)))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        if (QappEndpoint.Origin(row.WebUrl) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");
        return (row, parameters, MainIdOf(ctx, filterId));
    }

    /// <summary>
    /// Loads the command only if the repository finds it for this user and its kord matches the
    /// context, then dispatches on the destination in its parameters. CH commands go to ResolveHook
    /// and may use the hook fields. For every other destination, hook-related context fields are
    /// rejected after the destination checks.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) Resolve(int userId, int commandId, QappContext ctx)
    {
        var row = _repo.Find(userId, commandId);
        if (row is null || row.KordId != ctx.Kord) throw ApiException.NotFound("Comando QApp non disponibile.");
        var parameters = CmdParamsReader.Read(row.CmdParamsJson);
        if (parameters?.Destination == "CH") return ResolveHook(row, parameters, ctx);

        (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) command = parameters?.Destination switch
        {
            "RC" => ResolveRc(row, parameters, ctx),
            "IC" => ResolveIc(row, parameters, ctx),
            "TA" => ResolveTa(row, parameters, ctx),
            _ => ResolveTs(row, parameters, ctx)
        };
        if (ctx.Hook is not null || ctx.DisposizioneId is not null || ctx.AttivitaIds is not null || ctx.HookSubId is not null)
            throw ApiException.Validation("hook", "Il comando QApp non è un hook.");
        return command;
    }

    /// <summary>
    /// Handles any destination other than RC, IC, TA or CH. It checks visibility as TS and refuses
    /// link-row selections. The main id is deferred, so it is computed only after every check has
    /// passed.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) ResolveTs(
        QappCommandRow row, CmdParams parameters, QappContext ctx)
    {
        var (visible, visibleParameters, filterId) = FindVisible(row, parameters, ctx, "TS");
        if (ctx.Guids is not null)
            throw ApiException.Validation("guids", "Il comando QApp non agisce sulle righe dei collegamenti.");
        return (visible, visibleParameters, () => MainIdOf(ctx, filterId));
    }

    /// <summary>
    /// Resolves a CH command. The context must name a hook, the hook must be a run hook, and the
    /// command must be a candidate for, and granted on, the resolved hook. The main id comes from
    /// the hook context, not from MainIdOf.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) ResolveHook(
        QappCommandRow row, CmdParams parameters, QappContext ctx)
    {
        if (ctx.Hook is null) throw ApiException.NotFound("Comando QApp non disponibile.");
        RequireRunHook(ctx);
        var hook = _hooks.Resolve(ctx);
        if (!QappHookRules.IsCandidate(row, parameters, hook.Hook, hook.Kord) ||
            !QappHookRules.IsGranted(row, parameters, hook.FilterId))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        if (ctx.Guids is not null)
            throw ApiException.Validation("guids", "Il comando QApp non agisce sulle righe dei collegamenti.");
        if (QappEndpoint.Origin(row.WebUrl) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");
        return (row, parameters, () => hook.MainId);
    }

    /// <summary>
    /// Comando dell'albero sul record corrente, non nuovo e fuori dal calendario.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) ResolveTa(
        QappCommandRow row, CmdParams parameters, QappContext ctx)
    {
        // The TA branch rejects new records outright, before FindVisible applies its own
        // ShowInTools rule.
        if (ctx.IsCalendar || ctx.IsNewRecord || !QappTaRules.IsTreeKord(ctx.Kord)) throw ApiException.NotFound("Comando QApp non disponibile.");
        var (visible, visibleParameters, filterId) = FindVisible(row, parameters, ctx, "TA");
        if (ctx.Guids is not null)
            throw ApiException.Validation("guids", "Il comando QApp non agisce sulle righe dei collegamenti.");
        return (visible, visibleParameters, () => MainIdOf(ctx, filterId));
    }

    /// <summary>
    /// Verifica le righe selezionate e le passa nell'ordine ricevuto.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) ResolveRc(
        QappCommandRow row, CmdParams parameters, QappContext ctx)
    {
        // Same conditions as ListRc, so only commands that list would show can run.
        if (ctx.IsCalendar || ctx.IsNewRecord || !QappRcRules.IsHostKord(ctx.Kord) ||
            !QappCommandGate.IsVisible(row, parameters, RcGate) || !QappRcRules.IsRcCommand(parameters))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        // A null result from NormalizeGuids means the selection is invalid. The message states a
        // range of 1 to 200 rows.
        var guids = QappRcRules.NormalizeGuids(ctx.Guids) ?? throw ApiException.Validation("guids",
            "Selezionare da 1 a " + 200.ToString(System.Globalization.CultureInfo.InvariantCulture) + " righe QApp.");
        // Stored rows are read for this record and application. Each requested guid must match one
        // of them, trimmed and case-insensitively, or the whole run is refused. ordered keeps the
        // request order and the stored spelling of each guid.
        var stored = _data.RowsForRun(ctx.Kord, ctx.RecordId, row.IdApplicazione, guids);
        var ordered = new List<string>(guids.Count);
        foreach (var guid in guids)
        {
            var match = stored.FirstOrDefault(r => string.Equals(r.Guid.Trim(), guid, StringComparison.OrdinalIgnoreCase))
                ?? throw RowsNotAvailable();
            ordered.Add(match.Guid.Trim());
        }
        // The styles of the stored rows must fit the command's styles; otherwise the same
        // not-available error is thrown.
        if (!QappRcRules.StylesMatch(parameters.Styles, stored.Select(r => r.StyleId)))
            throw RowsNotAvailable();
        if (QappEndpoint.Origin(row.WebUrl) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");

        // The main id is built now from the ordered guids, so the returned function only hands it
        // back.
        var mainId = QappMainId.List(ordered);
        return (row, parameters, () => mainId);
    }

    /// <summary>
    /// Calendar counterpart of ResolveRc. Appointments are loaded by guid and limited to the
    /// command's application, so a guid from another application counts as unavailable. Styles are
    /// collected from the matched appointments in request order and checked against the command's
    /// styles.
    /// </summary>
    private (QappCommandRow row, CmdParams parameters, Func<string> mainIdOf) ResolveIc(
        QappCommandRow row, CmdParams parameters, QappContext ctx)
    {
        if (!ctx.IsCalendar || !QappCommandGate.IsVisible(row, parameters, IcGate) || !QappIcRules.IsIcCommand(parameters))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        var guids = QappRcRules.NormalizeGuids(ctx.Guids) ?? throw ApiException.Validation("guids",
            "Selezionare da 1 a " + 200.ToString(System.Globalization.CultureInfo.InvariantCulture) + " impegni QApp.");
        var appointments = _data.CalendarRowsForRun(guids)
            .Where(r => r.IdApplicazione == row.IdApplicazione).ToList();
        var ordered = new List<string>(guids.Count);
        var styles = new List<string>(guids.Count);
        foreach (var guid in guids)
        {
            var match = appointments.FirstOrDefault(r => string.Equals(r.Guid.Trim(), guid, StringComparison.OrdinalIgnoreCase))
                ?? throw ImpegniNotAvailable();
            ordered.Add(match.Guid.Trim());
            styles.Add(match.StyleId);
        }
        if (!QappRcRules.StylesMatch(parameters.Styles, styles))
            throw ImpegniNotAvailable();
        if (QappEndpoint.Origin(row.WebUrl) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");

        var mainId = QappMainId.List(ordered);
        return (row, parameters, () => mainId);
    }

    /// <summary>
    /// These helpers return exceptions for callers to throw, so every check reports the same
    /// not-found message.
    /// </summary>
    private static ApiException ImpegniNotAvailable()
        => ApiException.NotFound("Il comando QApp non è disponibile per gli impegni selezionati.");

    private static ApiException RowsNotAvailable()
        => ApiException.NotFound("Il comando QApp non è disponibile per le righe selezionate.");

    /// <summary>Comando visibile nella destinazione sul record corrente, con un indirizzo web valido.</summary>
    private (QappCommandRow row, CmdParams parameters, int? filterId) FindVisible(
        QappCommandRow row, CmdParams parameters, QappContext ctx, string destination)
    {
        // Visibility uses the record's filter id and the calendar flag. On a new record only tool
        // commands pass, as in List.
        var filterId = FilterIdOf(ctx);
        if (!QappCommandGate.IsVisible(row, parameters, new QappGateContext(destination, filterId, ctx.IsCalendar)) ||
            (ctx.IsNewRecord && !parameters.ShowInTools))
            throw ApiException.NotFound("Comando QApp non disponibile.");
        // An invalid web URL is a validation error, not a not-found error, because the command
        // itself is visible.
        if (QappEndpoint.Origin(row.WebUrl) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");
        return (row, parameters, filterId);
    }

    /// <summary>
    /// There is no filter id in the calendar or on a new record, so no repository lookup happens in
    /// those cases.
    /// </summary>
    private int? FilterIdOf(QappContext ctx) => ctx.IsCalendar || ctx.IsNewRecord ? null : _repo.FilterIdOf(ctx.Kord, ctx.RecordId);

    /// <summary>
    /// Deriva l'identificativo principale dal contesto server; nel calendario richiede utente e data.
    /// </summary>
    private string MainIdOf(QappContext ctx, int? filterId) => ctx.Kord switch
    {
        14 => QappMainId.Record(ctx.RecordId, filterId),
        22 => QappMainId.Record(ctx.RecordId,
            ctx.IsNewRecord
                ? null
                : _repo.CespiteMacroType(ctx.RecordId) is { } type && type > 2
                    ? type
                    : 1),
        12 => QappMainId.Record(ctx.RecordId,
            ctx.IsNewRecord ? null : _repo.DocumentoCartella(ctx.RecordId)),
        43 => QappMainId.Calendar(
            ctx.CalendarUserId ?? throw ApiException.Validation("userId", "Utente del calendario mancante."),
            CalendarSlotOf(ctx)),
        _ => QappMainId.Record(ctx.RecordId, null)
    };

    /// <summary>
    /// Data e ora del calendario, che deve essere indicata senza fuso orario.
    /// </summary>
    private static DateTime CalendarSlotOf(QappContext ctx)
    {
        // A missing slot is a validation error. A value of Utc or Local kind is refused, so only
        // Unspecified values reach QappMainId.Calendar.
        var value = ctx.CalendarSlot ?? throw ApiException.Validation("slot", "Data e ora del calendario mancanti.");
        if (value.Kind != DateTimeKind.Unspecified)
            throw ApiException.Validation("slot", "La data e ora del calendario non deve indicare un fuso orario.");
        return value;
    }

    /// <summary>Chiama l'handler della QApp nella modalita' indicata con un token fresco.</summary>
    private Task<QappAnswer> Call(QappCommandRow row, CmdParams parameters, string mainId, int userId, string mode, CancellationToken ct)
    {
        // The URI is first built with an empty token to check the web URL, so a bad address fails
        // before any token is minted. The second build adds a newly minted token.
        if (QappEndpoint.HandlerUri(row.WebUrl, parameters.UrlCommand, mainId, "", mode) is null)
            throw ApiException.Validation("qapp", "La QApp «" + row.QappName + "» non ha un indirizzo web valido.");
        var uri = QappEndpoint.HandlerUri(row.WebUrl, parameters.UrlCommand, mainId, _tokens.MintToken(userId), mode)!;
        // The mode string, A or N in this class, is passed to the client together with the QApp
        // name and the command id.
        return _qapp.CallAsync(row.QappName, uri, row.Id, mode, ct);
    }
}
