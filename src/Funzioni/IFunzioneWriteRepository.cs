/*
 * Write port for functions: creation, loading for edit, template check, update against prior
 * values and guarded cascade deletion.
 */
namespace Syrilio.Funzioni;

public interface IFunzioneWriteRepository
{
    int CreateWithNewId(FunzioneForm f);
    IDictionary<string, object?>? LoadEditable(int id);
    bool IsFromTemplate(int id);
    int Update(int id, FunzioneForm f, IDictionary<string, object?> prior);
    string? DeleteBlockReason(int id);
    int DeleteCascade(int id);
}
