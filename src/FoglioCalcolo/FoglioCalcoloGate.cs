/*
 * Lists which module codes support spreadsheets and maps each of them to the matching CurrentUser
 * permission check. IsSupported and Require cover the same nine module codes, and any other code
 * makes Require throw Forbidden.
 */
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.FoglioCalcolo;

/// <summary>FoglioCalcoloGate.</summary>
public static class FoglioCalcoloGate
{
    public static bool IsSupported(int kordApp) => kordApp switch
    {
        KordApps.Clifor or KordApps.Personale or KordApps.Funzioni or
        KordApps.Eventi or KordApps.Articoli or KordApps.ModelliEventi or
        KordApps.Ente or KordApps.Intervento or KordApps.Progetti => true,
        _ => false,
    };

    /// <summary>
    /// Each case forwards the requested permission to one module-specific check; for example, Ente
    /// is checked against the AltreAnagrafiche permission.
    /// </summary>
    public static void Require(CurrentUser current, int kordApp, Perm perm)
    {
        switch (kordApp)
        {
            case KordApps.Clifor: current.RequireClifor(perm); break;
            case KordApps.Personale: current.RequirePersonale(perm); break;
            case KordApps.Funzioni: current.RequireFunzioni(perm); break;
            case KordApps.Eventi: current.RequireEventi(perm); break;
            case KordApps.Articoli: current.RequireArticoli(perm); break;
            case KordApps.ModelliEventi: current.RequireModelliEventi(perm); break;
            case KordApps.Ente: current.RequireAltreAnagrafiche(perm); break;
            case KordApps.Intervento: current.RequireInterventi(perm); break;
            case KordApps.Progetti: current.RequireProgetti(perm); break;
            default: throw ApiException.Forbidden("Modulo non supportato per il foglio di calcolo");
        }
    }
}
