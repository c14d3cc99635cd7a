/*
 * Builds an immutable modello reference record from one EVA_TEMPL_REFERENCE row read as a
 * column-name dictionary.
 */
namespace Syrilio.Evento;

/// <summary>
/// Riferimento di un modello, letto da una riga <c>EVA_TEMPL_REFERENCE</c>.
/// </summary>
public sealed record Riferimento(
    int Id, int IdRefType, string RefName, string RefDescription,
    int MandatoryRows, bool PreviewOnCalendar, int KordApp)
{
    /// <summary>
    /// Argument order must match the positional parameters; PREVIEW_ON_CALENDAR becomes a bool
    /// through IsY, the integer columns go through IntOr.
    /// </summary>
    public static Riferimento FromRow(IDictionary<string, object?> r) => new(
        Syrilio.Common.Cols.IntOr(r, "ID_EVA_TEMPL_REFERENCE"),
        Syrilio.Common.Cols.IntOr(r, "ID_EVA_REFERENCE_TYPES"),
        Syrilio.Common.Cols.Str(r, "REF_NAME"),
        Syrilio.Common.Cols.Str(r, "REF_DESCRIPTION"),
        Syrilio.Common.Cols.IntOr(r, "MANDATORY_ROWS"),
        Syrilio.Common.Cols.IsY(r, "PREVIEW_ON_CALENDAR"), Syrilio.Common.Cols.IntOr(r, "KORD_APP"));
}
