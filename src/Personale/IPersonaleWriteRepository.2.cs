/*
 * Write-side contract for personale records: type flags, creation, editing, the checks available
 * before a cascading delete, and saving a list of type ids guarded by a version string.
 */
#nullable enable

namespace Syrilio.Personale;

public interface IPersonaleWriteRepository
{
    TipoAnagrFlags LoadTipoFlags(int idTipoAnagr, PersonaleTipoAccess access);
    bool IsUtenteLinkedToOther(int idUtente, int excludeIdDipendente);

    int CreateWithNewId(PersonaleForm f, string noteHtml, string noteTxt);
    IDictionary<string, object?>? LoadEditable(int id);
    IDictionary<string, object?>? LoadForMerge(int id);
    int Update(int id, PersonaleForm f, string noteHtml, string noteTxt,
               IDictionary<string, object?> prior);
    /// <summary>
    /// These boolean checks and LinkState can be queried before DeleteCascade.
    /// </summary>
    bool HasStartedEvento(int id);
    bool HasStartedHiddenEvento(int id);
    bool IsProjectInterface(int id);
    bool IsInDocDistribution(int id);
    Syrilio.Common.RecordLinkState LinkState(int id);
    int DeleteCascade(int id);

    /// <summary>
    /// A caller can read CaratterizzazioniVersion first and pass that value back as
    /// expectedVersion, which defaults to null.
    /// </summary>
    string? SaveCaratterizzazioni(int idDip, IReadOnlyList<int> tipoIds, string? expectedVersion = null);
    string CaratterizzazioniVersion(int idDip);
}
