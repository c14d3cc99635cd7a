/*
 * Builds the in-activity calendar caption for one event row from three of its columns.
 */
using Syrilio.Common;

namespace Syrilio.Calendar;

/// <summary>Testo mostrato dentro l'attività sul calendario (NRO_EVENTO - DESCR_ATTIVITA - DESCR_TIPO_ATTIVITA). La data non si duplica: è l'asse del calendario lungo cui la riga è collocata.</summary>
public static class EventoCaption {
    /// <summary>
    /// Reads the columns as strings and passes them to CalendarText.JoinDash in this order.
    /// </summary>
    public static string Of(IDictionary<string, object?> row)
        => CalendarText.JoinDash(Cols.Str(row, "NRO_EVENTO"), Cols.Str(row, "DESCR_ATTIVITA"),
            Cols.Str(row, "DESCR_TIPO_ATTIVITA"));
}
