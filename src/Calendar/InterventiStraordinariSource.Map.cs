using Syrilio.Common;

namespace Syrilio.Calendar;

public sealed partial class InterventiStraordinariSource
{
    /// <summary>
    /// One intervention header under its executor user: asset code, title and text as title, the
    /// planned (or executed) day with its times; the asset is the target and the intervention the
    /// record the card opens.
    /// </summary>
    private Impegno Map(IDictionary<string, object?> r)
    {
        long id = Cols.IntOr(r, "ID_TESTATA_OP");
        var resource = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
        var title = CalendarText.JoinDash(Cols.Str(r, "COD_CESPITE"), Cols.Str(r, "DESCR_TITOLO_OPERAZIONE"),
            Cols.Str(r, "DESCR_TXT"));
        var cespite = Cols.IntOr(r, "ID_CESPITE");
        return new Impegno(Impegno.KeyFor(EventType, id, resource), id, EventType, 22, title,
            Cols.Dt(r, "DATA_START"), Cols.Dt(r, "DATA_END"), false, Cols.IntOr(r, "ICONA", 12),
            _palette.ColorForKord(22), resource, title)
        {
            Closed = Cols.Dt(r, "DATA_CHIUSURA") is not null,
            TargetKord = 22,
            TargetId = cespite,
            Intervento = new CalendarInterventoTarget(cespite, checked((int)id), null)
            {
                ActionsEnabled = Cols.IsY(r, "INTERVENTO_AZIONI")
            }
        }.WithScadutiColumns(r);
    }
}
