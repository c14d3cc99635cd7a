namespace Syrilio.Evento;

// porta per lo stato e le informazioni pubbliche (ricerca sul GUID)
public interface IPublicInfoRepository
{
    /// <summary>
    /// Returns null when the GUID matches no visible event.
    /// </summary>
    PublicInfoRow? FindByGuid(string guid);
}
