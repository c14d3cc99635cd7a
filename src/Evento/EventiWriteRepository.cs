/*
 * Write port for events, plus a fixed column list for the other notification recipients.
 */
namespace Syrilio.Evento;

public interface IEventiWriteRepository
{
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, EventoForm f, string descrHtml, string descrTxt, bool writeRestricted, IDictionary<string, object?> prior);
    int? PublicStatusRespGate(int idEvento);
    int UpdatePublicInfo(int idEvento, int idStatus, string notes);
}

public static class NtfAltriVersion
{
    /// <summary>
    /// A single comma-separated list of six columns, ready for a SELECT or INSERT column clause.
    /// </summary>
    public const string Columns = "RECIPIENT_TYPE, RECPIENT_VALUE, IS_FUNCTION, SUB_RECPIENT_VALUE, EMAIL, NOTES";
}
