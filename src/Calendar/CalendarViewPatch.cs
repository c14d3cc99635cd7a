#nullable enable
using System.Collections.Generic;

namespace Syrilio.Calendar;

/// <summary>
/// Patch (delta) delle preferenze di vista del calendario.
/// </summary>
public sealed record CalendarViewPatch(
    bool? WorkTimeOnly,
    string Grouping,
    bool? TimeGridOn,
    string View,
    int? TimeScale = null,
    string Mode = null,
    string GanttScale = null,
    string GanttFrom = null,
    string GanttTo = null,
    List<int> GanttUsers = null,
    string GanttTesto = null,
    string GanttTipo = null)
{
}
