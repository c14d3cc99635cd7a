/*
 * Write port for function members, each one identified by a function id and an employee id.
 */
namespace Syrilio.Funzioni;

public interface IMembriWriteRepository
{
    void Add(int idFunzione, int idDipendente, bool priority);
    int Remove(int idFunzione, int idDipendente);
    int SetPriority(int idFunzione, int idDipendente, bool priority);
    bool IsActiveLinkedUser(int idDipendente);
}
