using Syrilio.Common;

namespace Syrilio.Calendar;

public sealed partial class PromemoriaSource
{
    /// <summary>
    /// One reminder under its executor's user: the linked record's prefix and the description as
    /// title; an event reminder takes the event's colour, any other the colour of its module; the
    /// linked record is the target.
    /// </summary>
    private Impegno Map(IDictionary<string, object?> r)
    {
        long id = Cols.IntOr(r, "ID_PROMEMORIA");
        var kord = Cols.IntOr(r, "KORD_APP");
        var resource = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        DateTime? start = Cols.Dt(r, "DATA_INIZIO_PROMEMORIA"), end = Cols.Dt(r, "DATA_FINE_PROMEMORIA") ?? start;
        var title = CalendarText.JoinDash(Cols.Str(r, "PREFIX"), Cols.Str(r, "DESCR_PROMEMORIA"));
        var color = (kord == 14 ? ColorUtil.PlainRgbToHexOrNull(Cols.Integer(r, "EVENT_COLORE")) : null)
                    ?? palette.ColorForKord(kord);
        return new Impegno(Impegno.KeyFor(EventType, id, resource), id, EventType, kord, title,
            start, end, Impegno.IsAllDay(r), Cols.IntOr(r, "ICONA"), color, resource, title)
        {
            InsUserId = Cols.Integer(r, "ID_UTENTE_INS"),
            Closed = Cols.Dt(r, "DATA_CHIUSURA") is not null,
            TargetKord = kord,
            TargetId = Cols.Integer(r, "ID_ITEM"),
            Etag = ImpegnoEtags.Promemoria(start, Cols.Dt(r, "DATA_FINE_PROMEMORIA"),
                Cols.Dbl(r, "ORARIO_INIZIO"), Cols.Dbl(r, "ORARIO_FINE"), Cols.Dt(r, "DATA_CHIUSURA")),
        }.WithScadutiColumns(r);
    }
}
