/*
 * Immutable records with value equality: one wraps an EventoDisposizioneForm together with three
 * integer identifiers, and the form carries activity data and notification settings.
 */
namespace Syrilio.Evento;

public sealed record DisposizioneDesired(
    int Id,
    int NroRiga,
    int DuplicatedFrom,
    EventoDisposizioneForm Form
);

/// <summary>
/// Only the first five parameters are required; every flag defaults to false and the remaining
/// optional values to null.
/// </summary>
public sealed record EventoDisposizioneForm(
    int? IdTipoAttivita,
    string? Descr,
    DateTime? DataPrevista,
    double Ore,
    int? IdRespAttivita,
    bool IsFunction = false,
    double? OraPrevista = null,
    double? OrarioFine = null,
    bool Notifica = false,
    bool NotifyResponsible = false,
    bool NotifyExecutor = false,
    bool NotifyInsUser = false,
    bool NotifyPerReference = false,
    bool NotifyCliforReference = false,
    string? NotifyOthers = null,
    bool NotifyInAdvance = false,
    int? NotifyAdvanceDays = null,
    bool NotifyDelays = false,
    int? NotifyDelaysDays = null,
    bool NotifyDelaysContinue = false,
    int? NotifyDelaysContinueDays = null,
    bool NotifyOnClose = false,
    bool NotifyOnExecution = false
);
