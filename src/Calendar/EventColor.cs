/*
 * Supplies the SQL fragments and the resolver for an event's calendar colour: Projection and Join
 * go into one query together, and Resolve reads the COLORE column they produce.
 */
using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>
/// Event color resolution: the event class color when OPZIONI_COLORE = 'C', the ambit color when 'A',
/// else the palette color for KORD 14. Stored colors are RGB integers and come back as #RRGGBB.
/// </summary>
public static class EventColor
{
    /// <summary>
    /// Reads the ECE and EAE aliases that Join brings in; any other OPZIONI_COLORE value gives a
    /// NULL COLORE.
    /// </summary>
    public const string Projection =
        "CASE WHEN ECE.OPZIONI_COLORE = 'C' THEN ECE.COLORE WHEN ECE.OPZIONI_COLORE = 'A' THEN EAE.COLORE END AS COLORE";

    // Only events of an active, visible class are kept; the ambit is optional.
    public static readonly string Join = $"""

        INNER JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE AND ECE.ATTIVA = 'Y' AND {HiddenClass.Visible("ECE")}
        LEFT OUTER JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
        """;

    /// <summary>
    /// Whenever the conversion yields null, as with a NULL COLORE, the palette colour for KORD 14
    /// is used.
    /// </summary>
    public static string Resolve(IDictionary<string, object?> row, CalendarPalette palette)
        => ColorUtil.PlainRgbToHexOrNull(Cols.Integer(row, "COLORE")) ?? palette.ColorForKord(14);
}
