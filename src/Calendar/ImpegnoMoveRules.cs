/*
 * Decides whether a drag move of an agenda item is allowed. Reject checks a MoveRequest against
 * the item's MoveFacts and returns null to allow the move, or otherwise an Italian message or the
 * ConfirmLinearWorkflow code. The checks that apply to every kind run first, then the rules for
 * each kind.
 */
using Syrilio.Common;

namespace Syrilio.Calendar;

public static class ImpegnoMoveRules
{
    /// <summary>
    /// Returned as a code, not a message, for an eventi-disp move in a linear workflow; a request
    /// with ConfirmLinearWorkflow true passes this check.
    /// </summary>
    public const string ConfirmLinearWorkflow = "CONFIRM_LINEAR_WORKFLOW";

    public const string RecurringMemo =
        "Un promemoria ricorrente non si sposta trascinandolo: aprilo e cambia la data della serie.";

    /// <summary>
    /// Null = ammesso; altrimenti il rifiuto.
    /// </summary>
    public static string? Reject(MoveRequest r, MoveFacts f)
    {
        if (r.End <= r.Start) return "Intervallo non valido.";
        bool mobileKind = r.Kind is ImpegnoKind.EventiDisp or ImpegnoKind.Promemoria
            or ImpegnoKind.Memo or ImpegnoKind.PrgAttivita;
        if (!mobileKind) return "Questo tipo di impegno non si sposta dal calendario.";
        if (f.Closed) return "L'impegno è chiuso e non si può spostare.";

        // Promemoria e attività: inizio e fine nello stesso giorno.
        if (r.Kind is ImpegnoKind.Promemoria or ImpegnoKind.PrgAttivita
            && r.Start.Date != r.End.Date) return "L'impegno deve iniziare e finire nello stesso giorno.";

        switch (r.Kind)
        {
            // La data pianificata non può precedere l'avvio dell'evento.
            case ImpegnoKind.EventiDisp:
                // Only dates are compared, so a start later on the same day as NotBefore passes.
                if (f.NotBefore is { } notBefore
                    && r.Start.Date < notBefore.Date)
                    return $"La disposizione non può precedere la data dell'evento ({notBefore.ToItalianDate()}).";
                if (f.LinearWorkflow && !r.ConfirmLinearWorkflow)
                    return ConfirmLinearWorkflow;
                break;
            case ImpegnoKind.PrgAttivita:
                if (!f.Programmata) return "Solo le attività programmate si possono spostare.";
                if (!f.PhaseOpen) return "La fase del progetto è chiusa.";
                // The 1e-9 tolerance absorbs rounding: with MaxOre 2, a move lasting exactly 2
                // hours passes.
                if (f.MaxOre is { } maxOre && (r.End - r.Start).TotalHours > maxOre + 1e-9)
                    return $"L'attività supera il massimo di {maxOre:0.##} ore previsto dal progetto.";
                break;
            case ImpegnoKind.Memo:
                if (f.Recurring) return RecurringMemo;
                break;
        }
        // A promemoria has no rule of its own and is allowed here once the common checks pass.
        return null;
    }
}
