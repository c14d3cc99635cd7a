/*
 * Contracts for Modello and wizard work: reading Modello records; writing them with id
 * reservation, delete checks, cascading delete and duplication; looking up public info and URL
 * tokens by guid; reading wizard cdata; resolving the user; creating an evento; and saving a
 * workflow graph. Only signatures are given, so all behaviour depends on the implementation.
 */
namespace Syrilio.Evento;

public interface IModelloReader
{
    ModelloWizardInfo Get(int modelloId);
}

public interface IModelloWriteRepository
{
    int CreateWithNewId(ModelloForm f);

    int ReserveId();

    IDictionary<string, object> LoadEditable(int id);

    IDictionary<string, object> LoadForMerge(int id);

    /// <summary>
    /// Update takes the id, the form and an earlier snapshot, passed as a string-keyed dictionary,
    /// which is the same shape that LoadEditable and LoadForMerge return.
    /// </summary>
    int Update(int id, ModelloForm f, IDictionary<string, object> prior);

    bool HasLinkedEventi(int id);

    bool HasDisposizioni(int id);

    string DeleteBlockReason(int id);

    int DeleteCascade(int id);

    int Duplicate(int sourceId);
}

public interface IPublicInfoRepository
{
    PublicInfoRow FindByGuid(string guid);
}

public interface IQbwUrlTokenRepository
{
    (string Guid, string InfoContent)? GetByModello(int modelloId);

    (int MainId, string InfoContent)? GetByGuid(string guid);

    /// <summary>
    /// The nullable int lets the method report that a slug has no owner id.
    /// </summary>
    int? SlugOwner(string slug);

    string SaveForModello(int modelloId, string infoContent);
}

public interface IWizardCdataReader
{
    IReadOnlyList<Syrilio.Cdata.CdataSection> ForModello(int modelloId, WizardUserAccess access);
}

public interface IWizardEventoCreator
{
    WizardEventoResult Create(WizardEventoInput input);
}

public interface IWizardUserResolver
{
    WizardUserAccess Resolve(bool anonymousAllowed);
}

public interface IWorkflowWriteRepository
{
    WorkflowSaveResult SaveGraph(int templateId, WorkflowGraphForm form);
}

public enum PublicInfoAnswer
{
    NotFound,
    NoContent,
    Ok,
}
