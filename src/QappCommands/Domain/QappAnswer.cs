namespace Syrilio.QappCommands.Domain;

/// <summary>
/// Answer produced by one QApp after it processed a command.
/// <para>
/// A QApp answers with a decision: it can let the command continue
/// (<see cref="QappDecision.Proceed"/>), stop it (<see cref="QappDecision.Stop"/>), or simply
/// answer nothing (<see cref="QappDecision.None"/>).
/// </para>
/// </summary>
/// <param name="Decision">The QApp verdict. <see cref="QappDecision.None"/> when it offers no opinion.</param>
/// <param name="Message">A human message. Reaches the browser when the command is halted.</param>
/// <param name="ErrorMessage">An error message, kept apart from <paramref name="Message"/>.</param>
/// <param name="DownloadUrl">
/// Url of an artefact the QApp wants the browser to download — for instance a filled-in feasibility
/// letter (text, PDF or Word). Opaque to this type: it is carried on the answer as is.
/// </param>
public sealed record QappAnswer(
    QappDecision Decision,
    string? Message,
    string? ErrorMessage,
    string? DownloadUrl)
{
    /// <summary>
    /// A failure answer: no opinion, and an error message to relay to the browser.
    /// </summary>
    public static QappAnswer Failure(string errorMessage) =>
        new(QappDecision.None, Message: null, errorMessage, DownloadUrl: null);
}
