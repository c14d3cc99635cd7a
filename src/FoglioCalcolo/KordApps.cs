using Syrilio.Privilegi;

namespace Syrilio.Common;

/// <summary>
/// Kord_App codes of the modules that carry a spreadsheet, as int constants for switches and
/// configs; the values are PrivilegiRepository's (the same ones Syrilio.Auth.KordApp names).
/// </summary>
public static class KordApps
{
    public const int Clifor = PrivilegiRepository.KordAnaClifor;
    public const int Personale = PrivilegiRepository.KordAnaPersonale;
    public const int Funzioni = PrivilegiRepository.KordFunzioni;
    public const int Eventi = PrivilegiRepository.KordEventi;
    public const int Articoli = PrivilegiRepository.KordArticoli;
    public const int ModelliEventi = PrivilegiRepository.KordModelliEventi;
    public const int Ente = PrivilegiRepository.KordAltreAnagrafiche;
    public const int Intervento = PrivilegiRepository.KordInterventi;
    public const int Progetti = PrivilegiRepository.KordProgetti;
}
