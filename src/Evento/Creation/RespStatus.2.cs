/*
 * Outcome of a resolution step: Resolved, a pick still needed, or a function without members.
 */
#nullable enable

namespace Syrilio.Evento.Creation;

public enum RespStatus
{
    Resolved,
    NeedsUserPick,
    NeedsFunctionMemberPick,
    FunctionHasNoMembers,
}
