/*
 * A user's calendar options: which sources show, their open/closed and executor filters, the
 * visible users and QApps, the view state and the applied saved filter (FiltroId). Stored as JSON
 * in DIS_OPTIONS_WEB (see CalendarOptionsRepository and CalendarFiltersRepository).
 */
using System.Text.Json;

namespace Syrilio.Calendar;

/// <summary>Reminders: shown, and which executor categories.</summary>
public sealed record PromOptions(bool Show = true, bool NoEsec = true, bool EsecNonAtt = true, bool EsecAtt = true);

/// <summary>Memos: shown, plain and recurring ones.</summary>
public sealed record MemoOptions(bool Show = true, bool Normali = true, bool Ricorrenti = true);

/// <summary>Event dispositions: shown, open/closed, and whether the responsible gets a copy.</summary>
public sealed record EventiDispOptions(bool Show = true, bool Aperte = true, bool Chiuse = true, bool CopiaResp = false);

/// <summary>Event notifications: shown, open/closed.</summary>
public sealed record EventiNotificaOptions(bool Show = true, bool Aperte = true, bool Chiuse = true);

/// <summary>Notifications of project phases (Prg) and evaluations (Val).</summary>
public sealed record NotificheOptions(bool Show = true, bool Prg = true, bool Val = true);

/// <summary>Interventions: shown, the four planned/extraordinary open/closed quadrants, responsible copy.</summary>
public sealed record InterOptions(bool Show = true, bool PrgAperti = true, bool PrgChiusi = true,
    bool StrAperti = true, bool StrChiusi = true, bool CopiaResp = false);

/// <summary>Project activities: shown, planned (Prev) and final (Cons), responsible copy.</summary>
public sealed record PrgAttOptions(bool Show = true, bool Prev = true, bool Cons = true, bool CopiaResp = false);

/// <summary>Project costs: shown, costs, responsible copy.</summary>
public sealed record PrgCostiOptions(bool Show = true, bool Costi = true, bool CopiaResp = false);

public sealed record CalendarOptions
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public PromOptions Prom { get; init; } = new();
    public MemoOptions Memos { get; init; } = new();
    public EventiDispOptions EventiDisp { get; init; } = new();
    public EventiNotificaOptions EventiNotifica { get; init; } = new();
    public NotificheOptions Notifiche { get; init; } = new();
    public InterOptions Inter { get; init; } = new();
    public PrgAttOptions PrgAtt { get; init; } = new();
    public PrgCostiOptions PrgCosti { get; init; } = new();
    /// <summary>Users whose agenda is shown; empty means the caller's own only.</summary>
    public List<int> VisibleUsers { get; init; } = [];
    /// <summary>QApp applications shown besides the default ones.</summary>
    public List<int> SelectedQapps { get; init; } = [];
    /// <summary>The saved filter (DIS_OPTIONS_WEB IS_FILTER = 'Y') the live options were taken from.</summary>
    public int? FiltroId { get; init; }
    public bool WorkTimeOnly { get; init; }
    public string? Grouping { get; init; }
    public bool TimeGridOn { get; init; } = true;
    public string? View { get; init; }
    public int TimeScale { get; init; } = 30;
    public string Mode { get; init; } = "cal";
    public string GanttScale { get; init; } = "days";
    public string? GanttFrom { get; init; }
    public string? GanttTo { get; init; }
    public List<int> GanttUsers { get; init; } = [];
    public string? GanttTesto { get; init; }
    public string? GanttTipo { get; init; }

    /// <summary>Defaults for a user: every source shown, the user's own agenda.</summary>
    public static CalendarOptions DefaultFor(int userId) => new() { VisibleUsers = [userId] };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads stored options; missing parts take their defaults.</summary>
    public static CalendarOptions FromJson(string json) =>
        JsonSerializer.Deserialize<CalendarOptions>(json, Json) ?? new CalendarOptions();
}
