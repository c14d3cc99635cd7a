/*
 * Declares a record of three flags that gate checklist filling.
 */
namespace Syrilio.Calendar;

public sealed record CalendarChecklistGrants(bool EventiPers1, bool EventiPers2, bool CalendarPers2)
{
    public static readonly CalendarChecklistGrants None = new(false, false, false);
}
