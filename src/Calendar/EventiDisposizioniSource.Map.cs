using Syrilio.Common;

namespace Syrilio.Calendar;

public sealed partial class EventiDisposizioniSource
{
    /// <summary>
    /// One disposition under one resource, with the event's colour; the event is the target.
    /// </summary>
    private Impegno Map(IDictionary<string, object?> r, int? resource)
    {
        long id = Cols.IntOr(r, "ID_ATTIVITA");
        var (title, start, end) = ActivityTitleAndTimes(r);
        return new Impegno(Impegno.KeyFor(EventType, id, resource), id, EventType, 14, title,
            start, end, false, Cols.IntOr(r, "ICONA", 4), EventColor.Resolve(r, _palette), resource, title)
        {
            Closed = Cols.Dt(r, "DATA_EFFETTIVA") is not null,
            HasChecklist = Cols.IntOr(r, "HAS_CHECKLIST") == 1,
            InsUserId = Cols.Integer(r, "ID_UTENTE_RESP"),
            TargetKord = 14,
            TargetId = Cols.Integer(r, "ID_EVENTO"),
            Etag = ImpegnoEtags.EventiDisp(Cols.Dt(r, "DATA_PREVISTA"), Cols.Dbl(r, "ORA_PREVISTA"),
                Cols.Dbl(r, "ORARIO_FINE"), Cols.Dt(r, "DATA_EFFETTIVA")),
        }.WithScadutiColumns(r);
    }

    /// <summary>
    /// An event activity row (EVA_ATTIVITA with its event): event number, activity type and
    /// description as title; the planned day with its start/end fractions.
    /// </summary>
    internal static (string? Title, DateTime? Start, DateTime? End) ActivityTitleAndTimes(IDictionary<string, object?> r)
    {
        var (start, end) = EventTime.Combine(r, "DATA_PREVISTA", "ORA_PREVISTA", "ORARIO_FINE");
        return (CalendarText.JoinDash(Cols.Str(r, "NRO_EVENTO"), Cols.Str(r, "DESCR_TIPO_ATTIVITA"),
            Cols.Str(r, "DESCR_ATTIVITA")), start, end);
    }
}
