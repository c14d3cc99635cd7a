/*
 * Carries the fields checked before a disposizione is written and gates moves of its closing date.
 * Ensure checks the role before the date, so a caller holding neither role gets Forbidden even
 * when the date is also invalid.
 */
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// The fields of one disposizione that are checked before it is written.
/// </summary>
public sealed record DisposizioneToValidate(
    int Numero,
    int IdTipoAttivita,
    bool HasDescr,
    DateTime? DataPrevista,
    int IdRespAttivita,
    double Ore,
    double? OraPrevista = null,
    double? OrarioFine = null,
    bool AnyRecipient = false,
    bool AnyType = false,
    bool IsOpen = true,
    bool HasEsito = false,
    bool IsNormal = false,
    bool IsFunction = false,
    bool NotifyExecutor = false,
    bool NotifyPerReference = false,
    bool NotifyCliforReference = false);

/// <summary>
/// The gate on moving a disposizione's actual-close date (<c>DATA_EFFETTIVA</c>).
/// </summary>
public static class DisposizioneClosureDateRule
{
    /// <summary>
    /// Thrown as Forbidden when the caller is neither an events administrator nor the event's
    /// responsible.
    /// </summary>
    public const string NotAllowedMessage =
        "Modificare la data di chiusura di una disposizione è consentito solo all'amministratore eventi o al responsabile dell'evento.";
    /// <summary>
    /// Thrown as a validation error on the dataEffettiva field.
    /// </summary>
    public const string BeforeEventoMessage =
        "La data di chiusura non può essere anteriore alla data dell'evento.";

    /// <summary>
    /// Administrators and the event's responsible may move it, and never to a
    /// day earlier than the event's date.
    /// </summary>
    public static void Ensure(bool isEventiAdmin, bool isResponsabile, DateTime newDate, DateTime? dataEvento)
    {
        // Either role on its own is enough to pass.
        if (!isEventiAdmin && !isResponsabile)
            throw ApiException.Forbidden(NotAllowedMessage);
        // Only the day is compared and the time is ignored: with the event at 18:00, the same day
        // at 08:00 passes, but the previous day fails. With no event date, only the role check
        // applies.
        if (dataEvento.HasValue && newDate.Date < dataEvento.Value.Date)
            throw ApiException.Validation("dataEffettiva", BeforeEventoMessage);
    }
}
