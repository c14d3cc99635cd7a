using System.Text.Json.Serialization;

namespace Syrilio.Calendar;

/// <summary>
/// An entry on a resource's diary/calendar: a meeting, quality-app task, training session, …
///
/// The core fields (<see cref="Key"/>, <see cref="SourceId"/>, <see cref="EventType"/>,
/// <see cref="KordApp"/>, <see cref="Title"/>, <see cref="Start"/>, <see cref="End"/>,
/// <see cref="AllDay"/>, <see cref="IconIndex"/>, <see cref="Color"/>, <see cref="ResourceId"/>,
/// <see cref="Descr"/>) are positional. Everything after that — location, note, preview,
/// quality-app detail, … — is OPTIONAL and can simply be left at its default.
///
/// <see cref="InsUserId"/> is the internal audit id: it's used server-side but never emitted as JSON.
/// </summary>
public sealed record Impegno(
    string Key,
    long SourceId,
    int EventType,
    int KordApp,
    string Title,
    DateTime? Start,
    DateTime? End,
    bool AllDay,
    int IconIndex,
    string? Color,
    int? ResourceId,
    string? Descr)
{
    /// <summary>All-day iff <c>OPTIONS_DISP</c> bit 1 (0x1) is set.</summary>
    public static bool IsAllDay(IDictionary<string, object?> row) =>
        ((Common.Cols.Integer(row, "OPTIONS_DISP") ?? 0) & 1) == 1;

    /// <summary>
    /// Recurring all-day rows store an exclusive end, while the calendar widget expects them to
    /// end one tick before that. When the row is all-day, has a recurrence rule and its end lies
    /// after its start, the end is moved back by one tick. Non-recurring and timed rows keep their
    /// stored dates.
    /// </summary>
    public static DateTime? NormalizeRecurringAllDayEnd(DateTime? start, DateTime? end, bool allDay, string? recurrenceRule)
    {
        // The end is only moved back when both dates are present and the end is strictly later;
        // equal dates, a null date or an end before the start return the stored end unchanged, so
        // a zero-length entry never ends before it starts.
        return allDay && recurrenceRule is not null && start is { } localStart &&
               end is { } localEnd && localEnd > localStart
            ? localEnd.AddTicks(-1)
            : end;
    }

    /// <summary>Stable id for an event: <c>"{type}:{sourceId}:{resource}"</c>.</summary>
    public static string KeyFor(int eventType, long sourceId, int? resourceId) =>
        $"{eventType}:{sourceId}:{resourceId}";

    // ---- optional detail ----------------------------------------------------------------------

    public string? Location { get; init; }
    /// <summary>
    /// Note, location, icon and origin are plain optional strings; null means the stored row had no
    /// value and the JSON field is emitted as null.
    /// </summary>
    public string? Note { get; init; }
    /// <summary>The overlay preview HTML (rich text as stored in <c>NOTE</c>).</summary>
    public string? PreviewInfo { get; init; }
    public string? IconUrl { get; init; }
    /// <summary>Recurrence rule; a non-null value marks the row as recurring.</summary>
    public string? RecurrenceRule { get; init; }
    public string? Origin { get; init; }
    public string? Responsible { get; init; }

    /// <summary>
    /// Kept out of the JSON payload so the audit id stays server-side; the record still carries it
    /// for server code that reads it.
    /// </summary>
    [JsonIgnore]
    public int? InsUserId { get; init; }
    /// <summary>
    /// Defaults to false when not set, so a row built without checklist detail reads as having
    /// none.
    /// </summary>
    public bool HasChecklist { get; init; }

    // quality-app detail (nullable throughout)
    public string? ProposedBy { get; init; }
    public string? Executor { get; init; }
    public string? Reference { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? ItemType { get; init; }
    public string? ItemState { get; init; }
    public string? ItemDescription { get; init; }
    /// <summary>
    /// Row type and state come straight from the stored row as text; no parsing or validation
    /// happens here, so unknown values pass through to the client unchanged.
    /// </summary>
    public string? RowType { get; init; }
    /// <summary>Reporter AZIONI.STATO / mirror current state. This is also the lifecycle truth.</summary>
    public string? RowState { get; init; }
    public string? ProfCompany { get; init; }

    /// <summary>
    /// Which reporter source a calendar row came from — <c>QAPP</c>, <c>PROV</c>, <c>PLANNING</c>,
    /// <c>DEADLINE</c> — so date-drag routes to the right reader. Defaults to "" when not
    /// from the schedule path — callers that want the true value pass it explicitly.
    /// </summary>
    public string SourceKind { get; init; } = "";

    // reporter/item integration metadata (nullable)
    public string? Etag { get; init; }

    /// <summary>Reporter VIEW_LINE_AZIONI.CLOSED — true when the action is concluded/cancelled.</summary>
    public bool Closed { get; init; }

    /// <summary>Reporter AZIONI.BLOCCO_DATA_SCADENZA usability: true means dates cannot be changed.</summary>
    public bool Locked { get; init; }

    /// <summary>
    /// Backend-computed UI capabilities. The web UI must use these rather than reimplementing
    /// reporter lifecycle/date rules.
    /// </summary>
    public ImpegnoActions Can { get; init; } = ImpegnoActions.None;

    /// <summary>
    /// Target fields are all nullable and independent; a row can carry none, one or several of
    /// them, so consumers check each before use.
    /// </summary>
    public int? TargetKord { get; init; }
    public long? TargetId { get; init; }
    public string? TargetModulo { get; init; }
    public CalendarInterventoTarget? Intervento { get; init; }
    public CalendarQappTarget? Qapp { get; init; }
}
