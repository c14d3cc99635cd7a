/*
 * Positional record carrying an Id, a Description and a list of WorkflowEditResultCdata entries.
 */
using System.Collections.Generic;

namespace Syrilio.Evento
{
    public sealed record WorkflowEditResult(
        int Id,
        string Description,
        List<WorkflowEditResultCdata> Cdata);
}
