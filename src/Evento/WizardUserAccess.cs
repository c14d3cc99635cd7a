namespace Syrilio.Evento;

/// <summary>
/// The wizard-data access gate's input: the acting user and whether the tenant's data-P
/// (UtenteDatiPTbSource) is configured. The caller (wizard-data endpoint) assembles it
/// from UtenteService.GetUtenteFromCacheById + configuration + the SysModelloRepo /
/// WorkflowRepo data-P checks; the check itself stays pure.
/// </summary>
/// <param name="UserId">The acting user; 0 = anonymous.</param>
/// <param name="HasDatiP">IG_LIB_PARAMETRI TAB_DATIP configured for the tenant.</param>
public sealed record WizardUserAccess(int UserId, bool HasDatiP);
