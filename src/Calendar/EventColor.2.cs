using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>
/// Colore dell'evento, resolution unica. La regola (classe con colore proprio se
/// <c>ECE.OPZIONI_COLORE = 'C'</c>, altrimenti ambito) vive nel SQL; la risoluzione del blob
/// in notazione decimale sta qui, una volta sola.
/// </summary>
public static class EventColor
{
    /// <summary>
    /// Colonne colore per SELECT: alias fisso <c>COLORE</c>. Presuppone, nella FROM, le
    /// alias <c>ECE</c> ed <c>EAE</c> — unico ancoraggio condiviso da <see cref="Join"/> e
    /// da qualunque SELECT la usi.
    /// </summary>
    public const string Projection = "CASE WHEN ECE.OPZIONI_COLORE = 'C' THEN ECE.COLORE WHEN ECE.OPZIONI_COLORE = 'A' THEN EAE.COLORE END AS COLORE";

    /// <summary>
    /// Join delle due tabelle-riferimento del colore: classe raggiunta solo se attiva e
    /// <c>Visible</c>, ambito senza vincoli.
    /// </summary>
    public static readonly string Join = $"""

        INNER JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE AND ECE.ATTIVA = 'Y' AND {HiddenClass.Visible("ECE")}
        LEFT OUTER JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
        """;

    /// <summary>
    /// Colore decimale → <c>#RRGGBB</c>; palette come fallback.
    /// </summary>
    public static string Resolve(IDictionary<string, object?> row, CalendarPalette palette)
        => ColorUtil.PlainRgbToHexOrNull(Cols.Integer(row, "COLORE")) ?? palette.ColorForKord(14);
}
