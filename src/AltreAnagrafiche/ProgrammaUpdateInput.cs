namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Written for ProgrammaRules: the program form as submitted. The *Letta fields carry the values
/// the client read, so a concurrent change can be told apart from the user's own edit.
/// </summary>
public sealed record ProgrammaUpdateInput(
    int IdTipoOperazione,
    string? Titolo,
    int? IdResponsabile,
    int? IdEsecutore,
    decimal? CostoFisso,
    string? DataScadenza,
    string? DataScadenzaLetta,
    bool IsAdvance,
    bool Ripetizione,
    bool RipetizioneContinua,
    string? RipetiFinoA,
    int? Frequenza,
    int? IdUm,
    decimal? Valore,
    decimal? LastValue,
    decimal? LastValueLetta,
    int Mode,
    int? IdTipoAdvFrequenza,
    int? AdvFrequenza,
    string? LastDate,
    string? OraInizio,
    string? OraFine,
    bool NotifyInAdvance,
    int? NotifyAdvanceDays,
    bool NotifyDelays,
    int? NotifyDelaysDays,
    bool NotifyDelaysContinue,
    int? NotifyDelaysContinueDays,
    bool NotifyOnClose,
    bool NotifyOnExecution,
    bool NotifyResponsible,
    bool NotifyExecutor,
    bool NotifyInsUser,
    string? NotifyOthers);
