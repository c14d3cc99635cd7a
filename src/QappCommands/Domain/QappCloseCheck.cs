namespace Syrilio.QappCommands.Domain;

/// <summary>Verdict of the display check: whether the close button is shown, with the QApp's notice or error.</summary>
public sealed record QappDisplayVerdict(bool Allowed, string? Notice, string? ErrorMessage);

/// <summary>Outcome of the confirmation check: the question to put to the user and a notice.</summary>
public sealed record QappConfirmationVerdict(string? Question, string? Notice);

/// <summary>
/// The close checks of a disposition (DisplayChiudiDisposizione, ChiudiDisposizioneConfirmation):
/// which calls the command makes and how their answers read.
/// </summary>
public static class QappCloseCheck
{
    /// <summary>A: when the command asks for permission; N: when it makes a silent call.</summary>
    public static IReadOnlyList<QappCheckStep> Plan(CmdParams parameters)
    {
        var steps = new List<QappCheckStep>(2);
        if (parameters.AskForPermission) steps.Add(QappCheckStep.Ask);
        if (parameters.Silent || parameters.Async) steps.Add(QappCheckStep.Call);
        return steps;
    }

    /// <summary>
    /// Only a command present and granted can refuse: an A answer other than Proceed, or an N answer
    /// that stops or fails, hides the button.
    /// </summary>
    public static QappDisplayVerdict Display(bool present, bool granted, CmdParams parameters, QappAnswer? ask, QappAnswer? call)
    {
        if (!present || !granted) return new QappDisplayVerdict(true, null, null);
        if (ask is not null && ask.Decision != QappDecision.Proceed)
            return new QappDisplayVerdict(false, NonEmpty(ask.Message), NonEmpty(ask.ErrorMessage));
        if (call is null) return new QappDisplayVerdict(true, null, null);
        var failed = call.Decision == QappDecision.None && NonEmpty(call.ErrorMessage) is not null;
        var allowed = call.Decision != QappDecision.Stop && !failed;
        return new QappDisplayVerdict(allowed, NonEmpty(call.Message), allowed ? null : NonEmpty(call.ErrorMessage));
    }

    /// <summary>
    /// The question is the message the QApp answers with (N first, else a stopping A); errors
    /// become the notice.
    /// </summary>
    public static QappConfirmationVerdict Confirmation(bool present, bool granted, CmdParams parameters, QappAnswer? ask, QappAnswer? call)
    {
        if (!present || !granted) return new QappConfirmationVerdict(null, null);
        var question = NonEmpty(call?.Message)
            ?? (ask?.Decision == QappDecision.Stop ? NonEmpty(ask.Message) : null);
        var notice = NonEmpty(ask?.ErrorMessage) ?? NonEmpty(call?.ErrorMessage);
        return new QappConfirmationVerdict(question, notice);
    }

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
