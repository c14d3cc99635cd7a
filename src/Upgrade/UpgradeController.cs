using Microsoft.AspNetCore.Mvc;
using Syrilio.Auth;

namespace Syrilio.Upgrade;

// Endpoint di stato della conversione RTF→HTML: polling del progresso per ciascuna categoria.
// «Diagrammi Modello Evento» è aggiunto in coda alle etichette delle categorie RTF e trattato come
// un'etichetta dalla stessa aggregazione (AnyInProgress / ForLabels).
// Privilegi = utenza già autenticata.

// Stato di una categoria per la barra dell'Upgrader HTML.
// Info non viaggia al browser.
public sealed record UpgradeProgressRow(string Label, int Done, int Total, bool Completed,
    int Status, [property: System.Text.Json.Serialization.JsonIgnore] string Info)
{
    public const int StatusRunning = 1;
    public const int StatusCompleted = 2;
    public const int StatusFailed = 3;     // conversione interrotta da un'eccezione
}

public sealed record UpgradeStatus(bool Running,
    IReadOnlyList<UpgradeProgressRow> Categories, IReadOnlyList<string> Problems);

// Le informazioni sugli elementi saltati hanno la forma «N elementi saltati (…)»: il prefisso viene
// riconosciuto con un pattern regex.
public static class UpgradeProblems
{
    public static string? SkippedInfo(int failed)
    {
        // A count of zero or less yields null, so From never lists that category as a problem.
        if (failed <= 0) return null;
        // This text must keep matching the Skipped pattern: a number, then SkippedWording, at the
        // very start; otherwise From silently drops the row.
        return $"{failed} {SkippedWording} (conversione non riuscita — vedi log)";
    }
    const string SkippedWording = "elementi saltati";

    static readonly System.Text.RegularExpressions.Regex Skipped =
        new(@"^\d+ elementi saltati\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Elenco dei problemi da mostrare: riservato all'amministratore e solo a giro terminato.
    public static List<string> ForViewer(bool running, bool isAdministrator,
        IEnumerable<UpgradeProgressRow> rows) =>
        running || !isAdministrator ? [] : From(rows);

    /// <summary>
    /// Only completed rows whose Info starts with the skipped wording, and failed rows, become
    /// problems; running rows and completed rows without skips give nothing. Failed rows get a
    /// fixed message, so Info is not shown.
    /// </summary>
    public static List<string> From(IEnumerable<UpgradeProgressRow> rows) =>
        [.. rows
            .Select(r => r.Status switch {
                UpgradeProgressRow.StatusCompleted when r.Info != null && Skipped.IsMatch(r.Info) =>
                    r.Label + ": " + r.Info,
                UpgradeProgressRow.StatusFailed =>
                    r.Label + ": conversione interrotta da un errore (dettagli nel log del server)",
                _ => null,
            })
            .OfType<string>()];
}

/// <summary>
/// The Info column is not serialized, so problem text reaches the browser only through Problems.
/// </summary>
[ApiController]
[Route("api/upgrader")]
public sealed class UpgradeStatusController : ControllerBase
{
    private readonly UpgradeState _state;
    private readonly ProgressRepository _progress;
    private readonly CurrentUser _current;

    public UpgradeStatusController(UpgradeState state, ProgressRepository progress, CurrentUser current)
    {
        _state = state;
        _progress = progress;
        _current = current;
    }

    [HttpGet("status")]
    public UpgradeStatus Status()
    {
        _current.RequireUser();
        // Sempre in vista tutte le etichette delle categorie, più «Diagrammi Modello Evento» in coda.
        var labels = UpgradeCatalog.RtfCategories.Select(c => c.Label)
            .Append("Diagrammi Modello Evento").ToList();
        // Running also counts a category still in progress in the repository even when the
        // in-memory state says idle, so problems stay hidden until every category is done.
        bool running = _state.IsRunning || _progress.AnyInProgress(labels);
        var rows = _progress.ForLabels(labels);
        // The same rows feed both the progress bars and the problem list, so both describe one
        // snapshot.
        return new UpgradeStatus(running, rows,
            UpgradeProblems.ForViewer(running, _current.IsAdministrator(), rows));
    }
}
