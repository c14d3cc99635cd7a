namespace Syrilio.Evento.Creation;

public sealed record RespCandidate(int IdUtente, string Descr);

public sealed record RespResolution(RespStatus Status, int? IdUtente, IReadOnlyList<RespCandidate> Candidates);

/// <summary>
/// Risolve il responsabile di un nuovo evento dal template:
/// - id == 0 o assente → scelta dell'utente, proponendo il chiamante;
/// - persona → id ereditato se l'utente è valido, altrimenti scelta dell'utente;
/// - funzione → sceglie tra i membri / nessun membro / singolo membro.
/// </summary>
public static class ResponsabileResolver
{
    public static RespResolution Resolve(
        int? templResp, bool isFunction, bool templUserValid,
        IReadOnlyList<RespCandidate> functionMembers, int creatingUserId)
    {
        // Null and 0 both mean no responsible in the template: the caller is proposed, but the
        // user must still confirm.
        if (templResp == null || templResp == 0)
            return new RespResolution(RespStatus.NeedsUserPick, creatingUserId, Array.Empty<RespCandidate>());

        if (!isFunction)
        {
            // An invalid template person proposes no id.
            if (!templUserValid)
                return new RespResolution(RespStatus.NeedsUserPick, null, Array.Empty<RespCandidate>());
            return new RespResolution(RespStatus.Resolved, templResp, Array.Empty<RespCandidate>());
        }

        // Zero members has its own status, one member resolves directly, and more than one are
        // returned as candidates to pick from.
        return functionMembers.Count switch
        {
            0 => new RespResolution(RespStatus.FunctionHasNoMembers, null, Array.Empty<RespCandidate>()),
            1 => new RespResolution(RespStatus.Resolved, functionMembers[0].IdUtente, Array.Empty<RespCandidate>()),
            _ => new RespResolution(RespStatus.NeedsFunctionMemberPick, null, functionMembers),
        };
    }
}
