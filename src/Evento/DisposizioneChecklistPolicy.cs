/*
 * Decides whether a calendar caller may fill the check list and whether a submitted change would
 * alter its structure. Holding any one of the five grants is enough. Any delete or any question
 * with an id of 0 or below counts as a structural change, so only existing questions with positive
 * ids and no deletes count as filling.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// From the calendar the disposizione check list can only be filled. Touching
/// its structure stays the event workspace's job.
/// </summary>
public static class DisposizioneChecklistPolicy
{
    /// <summary>
    /// Text for a calendar request that would add or delete questions rather than fill them.
    /// </summary>
    public const string FillOnlyMessage =
        "Dal calendario la check list si può solo compilare: aggiungere o eliminare domande si fa dalla scheda dell'evento.";

    /// <summary>
    /// Whether any of the caller's grants lets the check list be filled from
    /// the calendar.
    /// </summary>
    public static bool CanFillFromCalendar(
        bool eventiPers1,
        bool isResponsabile,
        bool isExecutor,
        bool eventiPers2,
        bool calendarPers2) =>
        eventiPers1 | isResponsabile | isExecutor | eventiPers2 | calendarPers2;

    /// <summary>
    /// What counts as touching the structure: domande to create (no id yet),
    /// or ids to delete.
    /// </summary>
    public static bool ChangesStructure(
        IEnumerable<ChecklistQuestion> questions, IReadOnlyCollection<int> deletes) =>
        deletes.Count > 0 || questions.Any(q => q.Id <= 0);
}
