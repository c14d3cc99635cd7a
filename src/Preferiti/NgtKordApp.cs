using Syrilio.Privilegi;

namespace Syrilio.Preferiti;

/// <summary>Kord_App codes stored in NGT_RECENT_ACTIVITY/NGT_FAVOURITE_ACTIVITY.APPID: events,
/// the comparto (a CES_ANAGRAFICA record) and a document revision (OBJID = ID_REVISIONE).</summary>
public static class NgtKordApp
{
    public const int EVENTI = PrivilegiRepository.KordEventi;
    public const int COMPARTO = PrivilegiRepository.KordAltreAnagrafiche;
    public const int REVISION = PrivilegiRepository.KordDocumenti;
}
