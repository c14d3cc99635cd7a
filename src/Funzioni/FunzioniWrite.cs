/*
 * Write contracts for functions and their members: one creates, edits and cascade-deletes a
 * function after a block-reason check, the other adds, removes and sets priority on the link
 * between a function id and a dipendente id.
 */
#nullable enable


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

public interface IMembriWriteRepository
{
    void Add(int idFunzione, int idDipendente, bool priority);
    int Remove(int idFunzione, int idDipendente);
    int SetPriority(int idFunzione, int idDipendente, bool priority);
    bool IsActiveLinkedUser(int idDipendente);
}
