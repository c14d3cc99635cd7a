using Syrilio.Config;
using Syrilio.Evento;

namespace Syrilio.Calendar;

/// <summary>
/// The per-user grants that feed the disposizione checklist rule.
/// </summary>
public sealed record CalendarChecklistGrants(
    bool EventiPers1,
    bool EventiPers2,
    bool CalendarPers2)
{
    /// <summary>No grants.</summary>
    public static readonly CalendarChecklistGrants None = new(false, false, false);
}
