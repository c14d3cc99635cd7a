/*
 * Defines the record a calendar entry travels in to the web client, serialized with
 * System.Text.Json. Positional parameters hold identity and timing, and init-only properties hold
 * the optional details. Members marked JsonIgnore stay on the server and are left out of the JSON.
 * Static helpers read the all-day flag from a data row, move back the end of recurring all-day
 * entries, and build the Key string in the layout the Key parameter describes.
 */
namespace Syrilio.Calendar;

// ==================== API model ====================
public sealed record Impegno(
    string Key,       // EVENT_TYPE + ":" + SORG_ID + ":" + RES_ID
    long SourceId,    // SEQ for events, SEQ_ID for work items
    int EventType,    // 0 event · 1 work item · 5-8 QAPP
    int KordApp,      // KORD source module (0/1/7/19)
    string Title,
    DateTime? Start,
    DateTime? End,
    bool AllDay,
    int IconIndex,
    string? Color,    // hex #RRGGBB
    int? ResourceId,
    string? Descr)
{
    public string? Location { get; init; }
    public string? Note { get; init; }
    public string? PreviewInfo { get; init; }
    public string? EventoNro { get; init; }
    public string? EventoClasse { get; init; }
    public string? IconUrl { get; init; }
    public string? RecurrenceRule { get; init; }
    public string? Origin { get; init; }
    public string? Responsible { get; init; }
    /// <summary>
    /// Kept out of the JSON output, like the other JsonIgnore members below.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int? InsUserId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public IReadOnlyList<int> MemoRecipients { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public IReadOnlyList<MemoRecipientName> MemoRecipientsNamed { get; init; }
    /// <summary>
    /// Unlike the two lists above, this one is serialized. None of the three has a default, so each
    /// is null unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<string> MemoRecipientNames { get; init; }
    public bool HasChecklist { get; init; }
    public string? ProposedBy { get; init; }
    public string? Executor { get; init; }
    public string? Reference { get; init; }
    public string? ReferenceNumber { get; init; }
    public string? ItemType { get; init; }
    public string? ItemState { get; init; }
    public string? ItemDescription { get; init; }
    public string? RowType { get; init; }
    public string? RowState { get; init; }
    public DateTime? ClosedAt { get; init; }
    public string? PlainDescription { get; init; }
    public string SourceKind { get; init; } = ""; // "event" | "work_item"
    public string? Etag { get; init; }
    public bool Closed { get; init; }
    public bool Locked { get; init; }   // event closed, originating app record open
    public ImpegnoActions Can { get; init; } = ImpegnoActions.None;
    public int? TargetKord { get; init; }   // record openable in its module
    public long? TargetId { get; init; }
    public string? TargetModulo { get; init; }
    public CalendarInterventoTarget? Intervento { get; init; }
    /// <summary>
    /// Used on the server only; the client sees ClienteId instead of this account id.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int? ProjectContoId { get; init; }
    public int? ClienteId { get; init; }
    public CalendarQappTarget? Qapp { get; init; }

    /// <summary>
    /// Only bit 0 of OPTIONS_DISP counts: 5 (binary 101) gives true and 4 gives false. A null
    /// column reads as 0, so it gives false.
    /// </summary>
    public static bool IsAllDay(IDictionary<string, object?> row)
        => ((Syrilio.Common.Cols.Integer(row, "OPTIONS_DISP") ?? 0) & 1) == 1;

    // Recurring all-day events are stored with an exclusive
    // midnight-to-midnight range; the end is moved back by one tick
    // so that it falls on the last day of the range.
    public static DateTime? NormalizeRecurringAllDayEnd(DateTime? start, DateTime? end, bool allDay, string? recurrenceRule)
        => allDay && recurrenceRule is not null && start is not null && end > start
            ? end.Value.AddTicks(-1)
            : end;

    /// <summary>
    /// A null resourceId leaves the last part empty, so KeyFor(1, 42, null) yields "1:42:".
    /// </summary>
    public static string KeyFor(int eventType, long sourceId, int? resourceId) => $"{eventType}:{sourceId}:{resourceId}";
}
