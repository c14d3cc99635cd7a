/*
 * Creates an evento from wizard input bound to a link token. The link is validated as in the other
 * wizard services. The title and responsabile are then settled, and the first-disposizione
 * executor is filled in when it is needed but missing. The input is mapped to an
 * EventoCreationInput, cdata fields are checked against those the user may see, and mandatory data
 * is validated. Create runs only after all these checks, optionally followed by an automatic
 * close. NotImplementedWizardEventoCreator is an alternative implementation that refuses every
 * request.
 */
using Syrilio.Cdata;
using Syrilio.Common;
using Syrilio.Evento.Creation;
using Syrilio.Riferimenti;

namespace Syrilio.Evento;

public sealed class WizardEventoCreator : IWizardEventoCreator
{
    private readonly IQbwUrlTokenRepository _tokens;
    private readonly IModelloReader _modelli;
    private readonly EventoCreationService _creation;
    private readonly IWizardUserResolver _users;
    private readonly IWizardCdataReader _cdata;

    public WizardEventoCreator(
        IQbwUrlTokenRepository tokens,
        IModelloReader modelli,
        EventoCreationService creation,
        IWizardUserResolver users,
        IWizardCdataReader cdata)
    {
        _tokens = tokens;
        _modelli = modelli;
        _creation = creation;
        _users = users;
        _cdata = cdata;
    }

    public WizardEventoResult Create(WizardEventoInput input)
    {
        var guid = input.Info?.Trim();
        var token = string.IsNullOrEmpty(guid) ? null : _tokens.GetByGuid(guid);
        if (token == null) throw ApiException.NotFound("Link non valido o non più disponibile.");

        int modelloId = token.Value.MainId;
        var c = _modelli.Get(modelloId);
        if (c == null || !c.StartFromQmobile) throw ApiException.NotFound("Link non valido o non più disponibile.");

        var cfg = UrlTokenInfoContent.Parse(token.Value.InfoContent);
        WizardUserAccess access = _users.Resolve(cfg.AnonymousLogin);
        int userId = access.UserId;

        WizardTitolo.Require(c, input.Titolo);
        int resp = WizardResponsabilePick.Resolve(_creation.ResolveResponsabile(modelloId, userId), input.IdUtenteResp);

        int? execFromJwt = input.IdExecFirstDisp;
        bool execIsFn = input.ExecFirstDispIsFunction;
        // A supplied executor is kept only if it is positive. Null, 0 or -1 is replaced by the
        // user's dipendente when the modello needs one, and the function flag is then forced to
        // false. If no executor is needed, a 0 passes through unchanged.
        if ((!execFromJwt.HasValue || execFromJwt.GetValueOrDefault() <= 0)
            && _creation.ResolveFirstExecutor(modelloId).Needed)
        {
            execFromJwt = _creation.DipendenteOfUser(userId);
            execIsFn = false;
        }

        var evInput = new EventoCreationInput(
            ModelloId: modelloId,
            DataEvento: input.StartDate ?? DateTime.Today,
            IdAmbito: input.IdAmbito,
            IdTipologia: input.IdTipologia,
            IdUtenteResp: resp,
            Titolo: input.Titolo,
            IdExecFirstDisp: execFromJwt,
            ExecFirstDispIsFunction: execIsFn,
            MandatoryRefs: MapRefs(input.MandatoryRefs),
            Cdata: input.CdataValues?
                .Select(v => new CdataValueIn(v.FieldId, v.Value))
                .ToList(),
            AllowReadonlyCdata: cfg.AllowEditReadonlyFields,
            FirstDisp: input.FirstDisp);

        // The allowed-field check and mandatory validation both run before Create, so a rejected
        // field or missing datum stops creation.
        var allowedVis = _cdata.ForModello(modelloId, access);
        WizardCdata.RequireAllowedFields(allowedVis, input.CdataValues);

        _creation.ValidateMandatoryData(evInput, userId, access.HasDatiP);
        var created = _creation.Create(evInput, userId);

        // Auto-close happens only after creation succeeded, using the closing esito taken from the
        // token.
        if (cfg.ChiusuraAutomatica)
            _creation.AutoCloseEvento(created.IdEvento, modelloId, cfg.EventoClosureEsito, userId);

        return new WizardEventoResult(created.IdEvento, created.NroEvento, created.PublicInfoGuid);
    }

    /// <summary>
    /// Null stays null and order is kept; a reference with null Values keeps null values.
    /// </summary>
    private static IReadOnlyList<MandatoryRefIn>? MapRefs(IReadOnlyList<WizardMandatoryRef>? refs)
    {
        if (refs == null) return null;
        return refs.Select(r => new MandatoryRefIn(
            r.TypeId, r.DestinationId, r.ContactId,
            r.Values?.Select(v => new RefValueIn(v.FieldId, v.TypeCode, v.Value)).ToList(),
            r.SourceModelloRefId)).ToList();
    }
}

/// <summary>
/// Every call fails with HTTP 501 and the code NOT_IMPLEMENTED.
/// </summary>
public sealed class NotImplementedWizardEventoCreator : IWizardEventoCreator
{
    public WizardEventoResult Create(WizardEventoInput input) =>
        throw new ApiException(
            System.Net.HttpStatusCode.NotImplemented,
            "NOT_IMPLEMENTED",
            "La creazione dell'evento da web non è ancora disponibile.");
}
