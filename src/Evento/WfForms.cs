namespace Syrilio.Evento;

/// <summary>
/// Notification settings of a workflow step, in the order the editor reads them from WKF_STEPS
/// (NOTIFICA, recipients, others, types and their day counts).
/// </summary>
public sealed record WfNotify(
    bool Notifica,
    bool Responsible,
    bool Executor,
    bool InsUser,
    bool PerReference,
    bool CliforReference,
    string? Others,
    bool OnExecution,
    bool OnClose,
    bool InAdvance,
    int? InAdvanceDays,
    bool Delays,
    int? DelaysDays,
    bool DelaysContinue,
    int? DelaysContinueDays);

/// <summary>
/// One result (esito) of a step as posted by the editor; edges name it by Key, Id is null for a
/// result not yet stored.
/// </summary>
public sealed record WfResultForm(string Key, int? Id, string Description);

/// <summary>
/// One disposition of a Multiple step as posted by the editor; Id is null for a row not yet stored.
/// </summary>
public sealed record WfDisposizioneForm(
    int? Id,
    string Description,
    int? ExecutorId,
    bool ExecutorIsFunction,
    double? StartTime,
    double? EndTime,
    int DelayDays);

/// <summary>Body of the explicit close of an event: the gravità chosen, if any.</summary>
public sealed record ChiudiEventoInput(int? Gravita);

/// <summary>Options for the explicit close: selectable gravità, the default one and the closure errors.</summary>
public sealed record ChiudiEventoOptions(List<EventoGravita> Gravita, int GravitaDefault, List<string> Errors);

/// <summary>A gravità selectable for the event's class.</summary>
public sealed record EventoGravita(int Id, string Descr);
