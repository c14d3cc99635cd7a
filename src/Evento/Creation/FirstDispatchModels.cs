namespace Syrilio.Evento.Creation;

/// <summary>Result row of the first-dispatch template resolution.</summary>
public sealed record FirstDispPreview(
    int? IdTipo,
    string? Tipo,
    string Descr,
    int DelayDays,
    double? OraInizio,
    double? OraFine,
    double Ore);

/// <summary>Caller-side overrides for the first dispatch.</summary>
public sealed record FirstDispOverride(
    int? IdTipoAttivita = null,
    DateTime? DataPrevista = null,
    double? OraInizio = null,
    double? OraFine = null,
    double? Ore = null,
    string? Descr = null);

/// <summary>Key/descr row of a disposition.</summary>
public sealed record DispExecRow(int Key, string Descr);

/// <summary>Dispositions plus executors, with a flag telling whether they are needed.</summary>
public sealed record DisposizioniExecutorsResult(
    bool Needed,
    IReadOnlyList<DispExecRow> Disposizioni,
    IReadOnlyList<ExecCandidate> Dipendenti,
    IReadOnlyList<ExecCandidate> Funzioni);

/// <summary>Input for the filtered disposition + executor lookup.</summary>
public sealed record DispExecutorIn(int IdTemplAttivita, int? IdResp, bool IsFunction);
