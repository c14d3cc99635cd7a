/*
 * Applies membership rules before delegating to the write repository. A member can be made
 * priority only if it is linked to an active user. Removals and priority updates that affect no
 * rows are reported as not found.
 */
using Syrilio.Common;

namespace Syrilio.Funzioni;

public sealed class MembriWriteService
{
    private readonly IMembriWriteRepository _repo;
    public MembriWriteService(IMembriWriteRepository repo) => _repo = repo;

    public void Add(int idFunzione, MembroForm f)
    {
        // The user check runs only when setting priority; adding a non-priority member skips that
        // query.
        if (f.PriorityMember) RequireActiveLinkedUser(f.IdDipendente);
        _repo.Add(idFunzione, f.IdDipendente, f.PriorityMember);
    }

    public void Remove(int idFunzione, int idDipendente)
    {
        if (_repo.Remove(idFunzione, idDipendente) == 0)
            throw ApiException.NotFound($"Membro {idDipendente} inesistente");
    }

    public void SetPriority(int idFunzione, int idDipendente, bool priority)
    {
        if (priority) RequireActiveLinkedUser(idDipendente);
        // Zero rows here means the employee is not a member of this function; in that case the
        // repository has already rolled back its clearing step.
        if (_repo.SetPriority(idFunzione, idDipendente, priority) == 0)
            throw ApiException.NotFound($"Membro {idDipendente} inesistente");
    }

    private void RequireActiveLinkedUser(int idDipendente)
    {
        if (!_repo.IsActiveLinkedUser(idDipendente))
            throw ApiException.Validation("priorityMember", "Il membro prioritario deve essere associato a un utente attivo");
    }
}

/// <summary>
/// Request bodies for adding a member and for changing a member's priority flag.
/// </summary>
public sealed record MembroForm(int IdDipendente, bool PriorityMember);
public sealed record MembroPriorityForm(bool Priority);
