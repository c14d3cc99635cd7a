using Syrilio.Evento.Creation;
using Syrilio.Riferimenti;

namespace Syrilio.Evento;

/// <summary>
/// Everything the wizard-data endpoint needs, bundled: the static ORG_* pickers are
/// always present; the Responsabile / FirstExecutor resolutions are nullable because the
/// wizard runs them only once the user has picked a tipologia / ambito
/// (the endpoint is parameterless, so dependent data rides in this bundle rather than the
/// route args).
/// </summary>
/// <param name="NeedsAmbito"><c>true</c> iff any tenant fase declares AMB (drives the wizard's skippable-step).</param>
/// <param name="NeedsTipologia"><c>true</c> iff a tenant fase declares TIP (the wizard's tipologia skippable-step).</param>
/// <param name="Ambiti">The tenant active AMBITO lookup list (ORG_AMBITO).</param>
/// <param name="Tipologie">The tenant active TIPOLOGIA lookup list (ORG_TIPOLOGIA); the wizard renders it.</param>
/// <param name="Responsabile">Null until a tipologia is picked, then resolved.</param>
/// <param name="FirstExecutor">Null until a tipologia is picked, then resolved.</param>
/// <param name="MandatoryRefs">The tenant's LIVE classificazioni, the wizard's restricted-types picker; a non-WebUI caller applies catch-all expansion.</param>
/// <param name="Prefill">Preview cdata for the initial step: the EVE.DATA_SCADENZA default (today + WIZ_CF), so the first QMobile visit renders the canonical computed value instead of an empty EVE_CF_DAT_SCADENZA.</param>
/// <param name="ShowDisposizioniTab"><c>true</c> iff this concrete client is WebUI: the first-step <c>showDisposizioniTab</c> flag, emitted by the SERVER from <c>IClientContext.Kind</c> (deliberately NOT <c>List&lt;TemplateRule&gt;.IsWebUI</c>'s client-union derivation) so the client has no user.cs-derived heuristic of its own. The client also renders the tab only <i>"in modifica quando lo step iniziale sia il primo dello schema e si sia in fase di creazione evento"</i>.</param>
/// <param name="FirstDisp">The FIRST template-DISP preview — the rich wizard confirm step's "Prima Disposizione" section and, flag on, the protocol-1 directive; <c>null</c> = the WebUI renders the v1 3-line fallback.</param>
/// <param name="TipiAttivita">The schema's FASE_TOC value list for the wizard's per-FASE <c>EVE_TOC</c> select — the schema semantics the TOP_ATTIVITA catalog's own labels NEVER carry: the AREA UMBRELLA names for APP, the REMINDER labels ("Atto aggiuntivo"/"Precontrattuale") for RMD. <c>null</c> = the schema lists no such value (a non-v1 FASE.xml that never references one, or a caller-built probe): the wizard EMPTIES the select and OMITS the per-FASE EVE_TOC values.</param>
public sealed record WizardData(
    bool NeedsAmbito,
    IReadOnlyList<LookupItem> Ambiti,
    bool NeedsTipologia,
    IReadOnlyList<LookupItem> Tipologie,
    ResolveResponsabileResult Responsabile,
    ResolveFirstExecutorResult FirstExecutor,
    IReadOnlyList<AvailableType> MandatoryRefs,
    IReadOnlyList<MandatoryRefPrefill> Prefill,
    bool ShowDisposizioniTab = false,
    FirstDispPreview FirstDisp = null,
    IReadOnlyList<LookupItem> TipiAttivita = null);
