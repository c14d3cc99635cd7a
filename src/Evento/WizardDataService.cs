/*
 * Builds the starting data for the event-creation wizard from a link token. The trimmed GUID picks
 * the token, whose MainId selects the modello; a missing token, a missing modello or one without
 * StartFromQmobile all end in the same not-found error. The token's parsed info content then
 * decides the resolved user access and feeds the disposizioni gate. Lookup lists, the disposizioni
 * preview and the activity types are fetched only when the wizard will show them.
 */
using Syrilio.Common;
using Syrilio.Evento.Creation;

namespace Syrilio.Evento;

public sealed class WizardDataService
{
    private readonly IQbwUrlTokenRepository _tokens;
    private readonly IModelloReader _modelli;
    private readonly IWizardUserResolver _users;
    private readonly EventoCreationService _creation;
    private readonly EventiRepository _eventi;

    public WizardDataService(
        IQbwUrlTokenRepository tokens,
        IModelloReader modelli,
        IWizardUserResolver users,
        EventoCreationService creation,
        EventiRepository eventi)
    {
        _tokens = tokens;
        _modelli = modelli;
        _users = users;
        _creation = creation;
        _eventi = eventi;
    }

    public WizardData Load(string? info)
    {
        // Null, empty or blank input leaves the GUID null or empty, so the repository is never
        // queried and the not-found error follows.
        var guid = info?.Trim();
        var token = string.IsNullOrEmpty(guid) ? null : _tokens.GetByGuid(guid);
        if (token == null) throw ApiException.NotFound("Link non valido o non più disponibile.");

        var c = _modelli.Get(token.Value.MainId);
        if (c == null || !c.StartFromQmobile) throw ApiException.NotFound("Link non valido o non più disponibile.");

        var cfg = UrlTokenInfoContent.Parse(token.Value.InfoContent);
        WizardUserAccess access = _users.Resolve(cfg.AnonymousLogin);
        int userId = access.UserId;
        int modelloId = token.Value.MainId;

        // A need flag is true only where the modello leaves that field open; with IdAmbito null
        // and IdTipologia set, only ambiti is filled and tipologie stays an empty list.
        bool needAmbito = !c.IdAmbito.HasValue;
        bool needTipologia = !c.IdTipologia.HasValue;
        var ambiti = new List<LookupItem>();
        var tipologie = new List<LookupItem>();
        if (needAmbito || needTipologia)
        {
            // One lookup call serves both lists, and it is skipped entirely when the modello fixes
            // both fields.
            var lookups = _eventi.FindLookups(c.IdClasse, userId, tutti: false);
            if (needAmbito) ambiti = lookups.Ambiti;
            if (needTipologia)
                tipologie = lookups.Tipologie.Select(t => new LookupItem(t.Id, t.Descr, false)).ToList();
        }

        var responsabile = _creation.ResolveResponsabile(modelloId, userId);
        var firstExec = _creation.ResolveFirstExecutor(modelloId);
        var mandatory = _creation.ResolveMandatoryData(modelloId, userId, access.HasDatiP);
        // The comparison is exact and case-sensitive after trimming: " C " counts as workflow,
        // while "c" or a null type does not.
        bool isWorkflow = (c.WorkflowType ?? string.Empty).Trim() == "C";
        bool showTab = WizardDisposizioniGate.ShowTab(
            isWorkflow, cfg.HideDisposizioni, cfg.AnonymousLogin, _eventi.ClasseShowsDisposizioni(c.IdClasse));
        // When the tab is hidden the preview is null and the activity types are an empty list,
        // never null.
        FirstDispPreview? dispPreview = showTab ? _creation.FirstDisposizioneInfo(modelloId) : null;
        var tipoAtt = showTab ? _eventi.TipiAttivitaByClasse(c.IdClasse) : new List<LookupItem>();

        return new WizardData(
            needAmbito, ambiti, needTipologia, tipologie,
            responsabile, firstExec, mandatory.Refs, mandatory.Prefill,
            showTab, dispPreview, tipoAtt);
    }
}
