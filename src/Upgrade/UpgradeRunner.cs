using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Syrilio.Upgrade;

/// <summary>
/// Migrazione one-shot: converte le note già scritte con il vecchio RichEdit (RTF) in HTML
/// e migra i diagrammi del modello evento. Le categorie le cui colonne di destinazione non
/// esistono ancora vengono saltate; ogni categoria viene convertita a batch, con
/// l'avanzamento registrato nella tabella di avanzamento.
/// </summary>
public sealed class UpgradeRunner
{
    private const int BatchSize = 50;
    private readonly Syrilio.Config.IDbConnectionFactory _db;
    private readonly RtfUpgradeRepository _rtf;
    private readonly DiagramUpgradeRepository _diagram;
    private readonly ProgressRepository _progress;
    private readonly IRtfToHtmlConverter _converter;
    private readonly Microsoft.Extensions.Logging.ILogger<UpgradeRunner> _log;
    // Pausa fra un batch e il successivo: 0 = nessuna (default);
    // su macchine condivise va alzata, per non monopolizzare la CPU.
    private readonly int _batchDelayMs;

    public UpgradeRunner(Syrilio.Config.IDbConnectionFactory db, RtfUpgradeRepository rtf, DiagramUpgradeRepository diagram,
                         ProgressRepository progress, IRtfToHtmlConverter converter, Microsoft.Extensions.Configuration.IConfiguration cfg,
                         Microsoft.Extensions.Logging.ILogger<UpgradeRunner> log)
    {
        _db = db;
        _rtf = rtf;
        _diagram = diagram;
        _progress = progress;
        _converter = converter;
        _log = log;
        _batchDelayMs = cfg.GetValue("Upgrader:BatchDelayMs", 0);
    }

    /// <summary>Pausa fra due batch consecutivi, se configurata.</summary>
    private void ThrottleBetweenBatches()
    {
        // Zero or negative values skip the pause. The sleep blocks the calling thread for the
        // whole delay.
        if (_batchDelayMs > 0)
        {
            System.Threading.Thread.Sleep(_batchDelayMs);
        }
    }

    private System.Collections.Generic.List<UpgradeCategory> ApplicableCategories()
    {
        var list = new System.Collections.Generic.List<UpgradeCategory>();
        foreach (var c in UpgradeCatalog.RtfCategories)
        {
            if (_rtf.IsApplicable(c))
            {
                list.Add(c);
            }
            else
            {
                _log.LogWarning("OneWayUpgrader: {Cat} skipped — {Table}.{Col} is missing; run the DB upgrade script first", c.Label, c.Table, c.DestCol);
            }
        }
        return list;
    }

    /// <summary>True se le colonne dello schema esistono E c'è almeno una riga pending da convertire.
    /// Solo query di conteggio, nessuna scrittura.</summary>
    public bool HasPendingWork()
    {
        // This short-circuits, so the diagram count is queried only when no RTF category has
        // pending rows.
        return ApplicableCategories().Any(c => _rtf.CountPending(c) > 0) || _diagram.CountPending() > 0;
    }

    public void Run()
    {
        using var conn = _db.Create();
        conn.Open();
        // LockTimeout=0 makes sp_getapplock return a negative code at once instead of waiting when
        // another session holds the lock. With LockOwner='Session' the lock belongs to this
        // connection, so the release in the finally block must run on this same open connection.
        var got = conn.ExecuteScalar<int>("DECLARE @r int; EXEC @r = sp_getapplock @Resource='OneWayUpgrader', @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @r;");
        if (got < 0)
        {
            _log.LogInformation("OneWayUpgrader: lock not acquired ({R}); another instance is running", got);
            return;
        }
        try
        {
            // The applicable categories are resolved once, before any step runs. The diagram step
            // always runs last and has no applicability check.
            var steps = ApplicableCategories().Select(c => (c.Label, (System.Action)(() => RunRtfCategory(c))))
                                               .Append(("Diagrammi Modello Evento", RunDiagrams));
            // Non si ferma al primo errore: il problema è segnato nella tabella di avanzamento e
            // si passa alla categoria successiva.
            RunEach(steps, (label, ex) =>
            {
                _log.LogError(ex, "OneWayUpgrader: {Cat} stopped on an error; continuing with the next category", label);
                // This is wrapped so that a failure while recording the error is logged with its
                // own message. RunEach would otherwise swallow it silently.
                try { _progress.MarkFailed(label, ex.Message); }
                catch (System.Exception ex2) { _log.LogError(ex2, "OneWayUpgrader: {Cat} could not be marked as failed", label); }
            });
        }
        finally
        {
            conn.Execute("EXEC sp_releaseapplock @Resource='OneWayUpgrader', @LockOwner='Session';");
        }
    }

    /// <summary>
    /// Esegue ogni passo della conversione e, se uno lancia, lo segnala a <paramref name="onFailure"/>
    /// e passa comunque al successivo: un problema su una categoria non deve bloccare le altre.
    /// Se anche la segnalazione lancia, si prosegue lo stesso.
    /// </summary>
    public static void RunEach(System.Collections.Generic.IEnumerable<(string Label, System.Action Run)> steps, System.Action<string, System.Exception> onFailure)
    {
        foreach (var step in steps)
        {
            try { step.Run(); }
            catch (System.Exception ex)
            {
                try { onFailure(step.Label, ex); }
                catch { /* idem: non deve interrompere la conversione delle altre categorie */ }
            }
        }
    }

    /// <summary>
    /// Cursore stabile sulla PK: ad ogni giro si chiede a
    /// <paramref name="fetchAfter"/>(lastSeenPk, batchSize) le prossime righe con PK maggiore di
    /// quella già vista; il loop termina quando il batch torna vuoto o il cursore non avanza.
    /// Una riga il cui write lancia (o restituisce false) viene contata nelle fallite ma non
    /// ritentata: il cursore avanza comunque, quindi il loop non gira all'infinito su quella riga.
    /// </summary>
    public static (int Done, int Failed) ConvertInBatches(int batchSize,
        System.Func<int /*lastSeenPk*/, int /*batchSize*/, System.Collections.Generic.IReadOnlyList<(int Id, string Src)>> fetchAfter,
        System.Func<int /*pk*/, string /*src*/, bool /*written*/> write,
        System.Action<int /*pk*/, System.Exception /*ex*/>? onRowError = null,
        System.Action<int /*done, cumulativo*/>? afterPage = null)
    {
        int done = 0, failed = 0;
        // Starting at int.MinValue makes the first fetch return rows from the lowest PK upwards.
        int lastSeenPk = int.MinValue; // PK più alta già vista in passata (anche se fallita): il cursore avanza fino lì
        while (true)
        {
            var rows = fetchAfter(lastSeenPk, batchSize);
            if (rows.Count == 0)
            {
                break;
            }

            var lastPkThisPage = lastSeenPk;
            foreach (var (pk, src) in rows)
            {
                try
                {
                    // A false result counts as failed but does not reach onRowError. Only
                    // exceptions are logged per row.
                    if (write(pk, src)) done++; else failed++;
                }
                catch (System.Exception ex)
                {
                    onRowError?.Invoke(pk, ex);
                    failed++;
                }
                // The cursor advances past failed rows too. A failed row is not fetched again in
                // this run, so a row that always fails cannot loop forever. It is only reached
                // again on a later call.
                if (pk > lastSeenPk)
                {
                    lastSeenPk = pk;
                }
            }

            // The value passed here is the cumulative done count across all pages. Failed rows are
            // not included.
            afterPage?.Invoke(done);
            // Difesa contro un loop bloccato: se il cursore non è avanzato in questo batch, si ferma.
            if (lastSeenPk == lastPkThisPage)
            {
                break;
            }
        }
        return (done, failed);
    }

    /// <summary>
    /// Converte una singola categoria RTF su richiesta.
    /// Il lock applicativo impedisce di lanciarla insieme alla conversione massiva.
    /// </summary>
    public int RunSingleRtf(UpgradeCategory c)
    {
        using var conn = _db.Create();
        conn.Open();
        var got = conn.ExecuteScalar<int>("DECLARE @r int; EXEC @r = sp_getapplock @Resource='OneWayUpgrader', @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @r;");
        if (got < 0)
        {
            // Unlike Run, which just logs and returns, an on-demand request reports a busy lock to
            // the caller as a conflict.
            throw Syrilio.Common.ApiException.Conflict("Aggiornamento note già in corso, riprova tra poco");
        }
        try
        {
            if (!_rtf.IsApplicable(c))
            {
                throw Syrilio.Common.ApiException.Conflict($"La colonna {c.Table}.{c.DestCol} non esiste ancora: esegui prima lo script di aggiornamento del database.");
            }
            return RunRtfCategory(c);
        }
        finally
        {
            conn.Execute("EXEC sp_releaseapplock @Resource='OneWayUpgrader', @LockOwner='Session';");
        }
    }

    private int RunRtfCategory(UpgradeCategory c)
    {
        return RunBatched(c.Label, _rtf.CountPending(c), (after, size) => _rtf.FetchBatch(c, size, after),
            (pk, src) => _rtf.WriteHtml(c, pk, Syrilio.Common.NoteHtml.Wrap(_converter.ToHtmlBody(src)), src));
    }

    private void RunDiagrams()
    {
        RunBatched("Diagrammi Modello Evento", _diagram.CountPending(),
            (after, size) => _diagram.FetchPendingTemplateIds(size, after).Select(id => (id, "")).ToList(),
            (id, _) => { _diagram.Migrate(id); return true; });
    }

    private int RunBatched(string catLabel, int total,
        System.Func<int, int, System.Collections.Generic.IReadOnlyList<(int Id, string Src)>> fetchAfter,
        System.Func<int, string, bool> write)
    {
        // With nothing pending, no progress row is written for this category.
        if (total == 0)
        {
            return 0;
        }
        _log.LogInformation("OneWayUpgrader: {Cat} — {Total} rows", catLabel, total);
        // total is counted once, before the loop starts. Rows added or converted elsewhere during
        // the run can make done differ from total.
        _progress.Upsert(catLabel, done: 0, total: total, completed: false, info: null);
        var result = ConvertInBatches(BatchSize, fetchAfter, write,
            onRowError: (pk, ex) => _log.LogError(ex, "OneWayUpgrader: {Cat} pk={Pk} failed; skipped", catLabel, pk),
            afterPage: doneSoFar =>
            {
                _progress.Upsert(catLabel, doneSoFar, total, completed: false, info: null);
                ThrottleBetweenBatches();
            });
        if (result.Failed > 0)
        {
            _log.LogWarning("OneWayUpgrader: {Cat} — {Done} converted, {Failed} skipped (still pending, retried at the next start)",
                catLabel, result.Done, result.Failed);
        }
        // The category is marked complete even when rows were skipped. The skipped count goes only
        // into info.
        _progress.Upsert(catLabel, result.Done, total, completed: true, info: UpgradeProblems.SkippedInfo(result.Failed));
        return result.Done;
    }
}
