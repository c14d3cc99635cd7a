using Syrilio.Common;

namespace Syrilio.Evento.Workflow;

/// <summary>
/// Checklist step status: STATO_CKL = 'N' when the checklist has no
/// questions, 'A' when none is answered, 'C' when all are, '1' otherwise.
/// </summary>
public static class ChecklistStatus
{
    public static char Of(IReadOnlyList<bool> answered)
    {
        if (answered.Count == 0) return 'N';
        // Example: [true, false, true] gives n = 2 of 3, so '1'; an empty list already returned
        // 'N'.
        int n = answered.Count(a => a);
        return n == 0 ? 'A'
            : n == answered.Count ? 'C'
            : '1';
    }
}
