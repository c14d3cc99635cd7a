namespace Syrilio.QappCommands;

/// <summary>
/// One NGT_QAPPS_COMMANDS row as read by QappCommandRepository.Map, with the caller's
/// NGT_PRIVILEGI flags for the command's application (false when the user has no row).
/// </summary>
public sealed record QappCommandRow(
    int Id,
    int IdApplicazione,
    string QappName,
    string? WebUrl,
    string Caption,
    int KordId,
    int Sequence,
    string? Filter,
    bool Active,
    string NeededPrivilege,
    bool HasIcon,
    string? CmdParamsJson,
    bool PrivExecute,
    bool Pers1,
    bool Pers2,
    bool Pers3,
    bool Pers4,
    bool Pers5);
