/*
 * Positional record of eleven notification settings: eight booleans and three nullable day counts,
 * each placed right after a flag.
 */
namespace Syrilio.Documenti.Archivio;

public sealed record DocMailFlags(
    bool NotifyResponsible,
    bool NotifyExecutor,
    bool NotifyOthers,
    bool NotifyInsUser,
    bool NotifyOnExecution,
    bool NotifyInAdvance,
    int? NotifyAdvanceDays,
    bool NotifyDelays,
    int? NotifyDelaysDays,
    bool NotifyDelaysContinue,
    int? NotifyDelaysContinueDays);
