/*
 * Maps each supported host module number to the link table and foreign-key column that tie its
 * records to documents, and checks the matching host permission through CurrentUser. Resolve,
 * IsSupported and Require each list the same nine numbers and reject any other. Adding a module
 * therefore means updating all three, together with a new config entry.
 */
using Syrilio.Auth;
using Syrilio.Common;

namespace Syrilio.Collegati;

/// <summary>Tabelle cablate per modulo: il chiamante sceglie solo il modulo, mai
/// l'identificativo arbitrario di una tabella.</summary>
public sealed record CollegatiModuleConfig(int Kord, string LinkTable, string FkColumn);

public static class CollegatiModules
{
    /// <summary>
    /// Each entry pairs the module number with its link table and the column holding the host
    /// record id; for example, module 5 links through GCF_DOCUMENTI.ID_CONTO.
    /// </summary>
    public static readonly CollegatiModuleConfig Clifor =
        new(5, "GCF_DOCUMENTI", "ID_CONTO");

    public static readonly CollegatiModuleConfig Personale =
        new(7, "PER_DOCUMENTI", "ID_DIPENDENTE");

    public static readonly CollegatiModuleConfig Funzioni =
        new(6, "FUN_DOCUMENTI", "ID_FUNZIONE");

    public static readonly CollegatiModuleConfig Eventi =
        new(14, "EVA_DOCUMENTI", "ID_EVENTO");

    public static readonly CollegatiModuleConfig Articoli =
        new(4, "ART_DOCUMENTI", "ID_ARTICOLO");

    public static readonly CollegatiModuleConfig Progetti =
        new(38, "PRG_DOCUMENTI", "ID_PROGETTO");

    public static readonly CollegatiModuleConfig AltreAnagrafiche =
        new(22, "CES_DOCUMENTI", "ID_CESPITE");

    public static readonly CollegatiModuleConfig Interventi =
        new(23, "MAN_DOCUMENTI", "ID_TESTATA_OP");

    public static readonly CollegatiModuleConfig Privati =
        new(46, "CIS_DOCUMENTI", "ID_CITTADINI");

    /// <summary>
    /// An unknown number throws Forbidden instead of returning null, so callers never receive an
    /// unconfigured table.
    /// </summary>
    public static CollegatiModuleConfig Resolve(int kord) => kord switch
    {
        5 => Clifor,
        7 => Personale,
        6 => Funzioni,
        14 => Eventi,
        4 => Articoli,
        22 => AltreAnagrafiche,
        23 => Interventi,
        38 => Progetti,
        46 => Privati,
        _ => throw ApiException.Forbidden("Modulo non supportato per i documenti collegati"),
    };
}

/// <summary>Permessi del modulo ospite richiesti per i documenti collegati.</summary>
public static class CollegatiGate
{
    public static bool IsSupported(int kord) => kord is 4 or 5 or 6 or 7 or 14 or 22 or 23 or 38 or 46;

    /// <summary>
    /// Each number maps to one CurrentUser Require call with the requested permission. The default
    /// case throws the same Forbidden as Resolve.
    /// </summary>
    public static void Require(CurrentUser current, int kord, Perm perm)
    {
        switch (kord)
        {
            case 5: current.RequireClifor(perm); break;
            case 7: current.RequirePersonale(perm); break;
            case 6: current.RequireFunzioni(perm); break;
            case 14: current.RequireEventi(perm); break;
            case 4: current.RequireArticoli(perm); break;
            case 22: current.RequireAltreAnagrafiche(perm); break;
            case 23: current.RequireInterventi(perm); break;
            case 38: current.RequireProgetti(perm); break;
            case 46: current.RequirePrivati(perm); break;
            default: throw ApiException.Forbidden("Modulo non supportato per i documenti collegati");
        }
    }
}
