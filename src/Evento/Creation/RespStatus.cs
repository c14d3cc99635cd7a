namespace Syrilio.Evento.Creation;

/// <summary>
/// Gli stati di <c>EventoRespGuessModule.CercaResp</c>.
/// </summary>
public enum RespStatus
{
    /// <summary>Responsabile risolto da solo; <c>Resp</c> è valorizzato.</summary>
    Resolved,
    /// <summary>Serve una scelta dell'operatore.</summary>
    NeedsUserPick,
    /// <summary>Serve scegliere un membro della funzione.</summary>
    NeedsFunctionMemberPick,
    /// <summary>La funzione esiste ma non ha alcun membro.</summary>
    FunctionHasNoMembers,
}
