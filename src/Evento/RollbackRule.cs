using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Post-action rollback gate (T52): only workflow events that are not
/// closed, and only for the events administrator or the event's
/// responsible.
/// </summary>
public static class RollbackRule
{
    public const string NotWorkflowMessage =
        "Il rollback è possibile solo sugli eventi con workflow.";

    public const string NotAllowedMessage =
        "Il rollback è consentito solo all'amministratore eventi o al responsabile dell'evento.";

    public const string EventoChiusoMessage =
        "L'evento è chiuso: riaprilo prima di eseguire il rollback.";

    /// <summary>
    /// Evaluate the three predicates in order and throw the matching
    /// <see cref="ApiException"/>. <paramref name="reopenForbidden"/> is the
    /// <see cref="EventoReopenRule.ImpedisciRiaperturaSql"/> flag; it picks the
    /// message shown for a closed event.
    /// </summary>
    public static void Ensure(
        string? workflowType,
        int statoEvento,
        bool isEventiAdmin,
        bool isResponsabile,
        bool reopenForbidden)
    {
        // The order is fixed: first the workflow check, then the closed check, and only then the
        // role check. So an unauthorised user on a closed event gets a validation error rather
        // than Forbidden.
        if (!string.Equals(workflowType?.Trim(), "C",
            StringComparison.OrdinalIgnoreCase))
            throw ApiException.Validation("rollback", NotWorkflowMessage);

        // Status 9 is treated as closed. When reopening is forbidden, the reopen message replaces
        // the advice to reopen first, because that advice could not be followed.
        if (statoEvento == 9)
            throw ApiException.Validation("rollback",
                reopenForbidden ? EventoReopenRule.ReopenForbiddenMessage : EventoChiusoMessage);

        if (!isEventiAdmin && !isResponsabile)
            throw ApiException.Forbidden(NotAllowedMessage);
    }
}
