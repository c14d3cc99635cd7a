using Syrilio.Auth;
using Syrilio.Collegati;
using Syrilio.Common;
using Syrilio.Riferimenti;

namespace Syrilio.Consultazioni;

/// <summary>
/// Il diritto sul record che possiede i riferimenti (ricerca in contesto di riferimento): il
/// diritto del modulo ospite, con i modelli di evento sotto il diritto degli eventi.
/// </summary>
public static class RiferimentiGate
{
    public static void Require(CurrentUser current, int ownerKord, Perm perm)
    {
        var kord = RiferimentiRepository.TypeModuleKord(ownerKord);
        if (!CollegatiGate.IsSupported(kord))
            throw ApiException.Forbidden("Modulo non supportato per i riferimenti");
        CollegatiGate.Require(current, kord, perm);
    }
}
