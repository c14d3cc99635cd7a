using Syrilio.Common;

namespace Syrilio.Calendar;

public sealed partial class EventiNotificheSource
{
    /// <summary>
    /// One notification under the referenced person's user (ID_UTENTE_INS): title, planned day and
    /// times as for a disposition, the event's colour; the event is the target.
    /// </summary>
    private Impegno Map(IDictionary<string, object?> r)
    {
        long id = Cols.IntOr(r, "ID_ATTIVITA");
        var user = Cols.Integer(r, "ID_UTENTE_INS");
        var (title, start, end) = EventiDisposizioniSource.ActivityTitleAndTimes(r);
        return new Impegno(Impegno.KeyFor(EventType, id, user), id, EventType, 14, title,
            start, end, false, Cols.IntOr(r, "ICONA", 17), EventColor.Resolve(r, _palette), user, title)
        {
            InsUserId = user,
            Closed = Cols.Dt(r, "DATA_EFFETTIVA") is not null,
            TargetKord = 14,
            TargetId = Cols.Integer(r, "ID_EVENTO"),
        }.WithScadutiColumns(r);
    }
}
