namespace Syrilio.QappCommands.Domain;

public sealed record QappRunPlan(IReadOnlyList<QappRunStep> Steps, bool Refresh);

public static class QappRunPlanner
{
    /// <summary>
    /// Ordine dei passi: PERMISSION → SILENT → POPUP → BROWSER.
    /// La chiamata silenziosa scatta anche con il download diretto
    /// (la QApp risponde con il file).
    /// </summary>
    public static QappRunPlan Plan(CmdParams p)
    {
        // Steps are added in a fixed order, so the list never holds a step twice and keeps
        // PERMISSION before SILENT, POPUP and BROWSER.
        var steps = new List<QappRunStep>(4);

        if (p.AskForPermission)
            steps.Add(QappRunStep.AskPermission);

        // Async and direct download also produce the silent call step; there is no separate step
        // for them.
        if (p.Silent || p.Async || p.DirectFileDownload)
            steps.Add(QappRunStep.SilentCall);

        // A defined config form forces the popup step even when Popup is false.
        if (p.Popup || p.ConfigFormDefined)
            steps.Add(QappRunStep.Popup);

        if (p.Browser)
            steps.Add(QappRunStep.Browser);

        return new QappRunPlan(steps, p.Refresh);
    }
}
