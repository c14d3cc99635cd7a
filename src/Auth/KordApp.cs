using Syrilio.Privilegi;

namespace Syrilio.Auth;

/// <summary>Kord_App codes of the applications CurrentUser checks (same values as PrivilegiRepository's constants).</summary>
public enum KordApp
{
    Articoli = PrivilegiRepository.KordArticoli,
    Clifor = PrivilegiRepository.KordAnaClifor,
    Funzioni = PrivilegiRepository.KordFunzioni,
    Personale = PrivilegiRepository.KordAnaPersonale,
    Organigrammi = PrivilegiRepository.KordOrganigrammi,
    Messaggi = PrivilegiRepository.KordMessaggi,
    DocArchivio = PrivilegiRepository.KordDocumenti,
    Eventi = PrivilegiRepository.KordEventi,
    ModelliEventi = PrivilegiRepository.KordModelliEventi,
    AltreAnagrafiche = PrivilegiRepository.KordAltreAnagrafiche,
    Interventi = PrivilegiRepository.KordInterventi,
    Checklist = PrivilegiRepository.KordChecklist,
    Progetti = PrivilegiRepository.KordProgetti,
    RegistroProgetti = PrivilegiRepository.KordRegProgetti,
    Menu = PrivilegiRepository.KordMenu,
    Privati = PrivilegiRepository.KordPrivati,
    Cruscotti = PrivilegiRepository.KordCruscotti,
}
