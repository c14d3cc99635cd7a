/*
 * Write-side contract for events: loading a row for editing or merging, updating it against the
 * prior row, and changing public status information through a separate gate and update.
 */
#nullable enable

using Syrilio.Config;

namespace Syrilio.Evento;

public interface IEventiWriteRepository
{
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, EventoForm f, string descrHtml, string descrTxt,
               bool writeRestricted, IDictionary<string, object?> prior);
    int? PublicStatusRespGate(int idEvento);
    int UpdatePublicInfo(int idEvento, int idStatus, string notes);
}
