namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Whether a questionnaire submission may be persisted.
/// </summary>
/// <param name="Proceed"><c>true</c> lets the submission through; <c>false</c> stops it.</param>
/// <param name="Message">Message shown to the evaluator when the submission is refused.</param>
/// <param name="ErrorMessage">Error message shown to the evaluator when the QApp failed.</param>
public sealed record QappAskDecision(bool Proceed, string? Message, string? ErrorMessage);

/// <summary>
/// Pure translation of a <see cref="QappAnswer"/> into an <see cref="QappAskDecision"/>.
/// Kept apart from the HTTP/database plumbing so it can be tested in isolation.
/// </summary>
public static class QappAskRules
{
    public static QappAskDecision Decide(QappAnswer answer, string fallback)
    {
        // Only an explicit Proceed lets the submission through; no opinion and failures both block
        // it.
        if (answer.Decision == QappDecision.Proceed)
        {
            return new(true, null, null);
        }

        if (answer.Decision == QappDecision.Stop)
        {
            // A blank or whitespace Stop message is replaced by the fallback, so the evaluator
            // always sees some text.
            return new(false, NonEmpty(answer.Message) ?? fallback, null);
        }

        // No opinion lands here too, so it is shown as an error carrying the fallback unless the
        // QApp supplied its own error text.
        return new(false, null, NonEmpty(answer.ErrorMessage) ?? fallback);
    }

    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
