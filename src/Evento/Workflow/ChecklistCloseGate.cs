
namespace Syrilio.Evento.Workflow;

/// <summary>
/// Gate on leaving a checklist-driven step (D48):
///
///   STATO_CKL = 'C' or 'N' → Allow
///   not mandatory          → Confirm
///   else                   → Block
/// </summary>
public static class ChecklistCloseGate
{
    public static CloseGate Evaluate(char statoCkl, bool tipoMandatory)
    {
        if (statoCkl == 'C' || statoCkl == 'N')
            return CloseGate.Allow;
        // Any other status, including 'A', '1' or an unknown char, blocks when mandatory and
        // otherwise asks for confirmation.
        return tipoMandatory ? CloseGate.Block : CloseGate.Confirm;
    }
}
