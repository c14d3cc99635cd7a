using System.Data;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Clona un progetto sotto un nuovo id: testata, fasi, righe e indici di
/// ciclo, collegamenti interfaccia + righe-modello, documenti, spreadsheet,
/// riferimenti e dati personalizzati. Il progetto sorgente non viene mai
/// modificato. Le chiavi primarie nuove sono ottenute dalle sequenze tramite
/// il repository.
///
/// Tutte le query passano da <see cref="ProgettoDuplicationRepository"/>;
/// qui dentro c'è solo l'orchestrazione. Il piano di inserimento vive in
/// <see cref="ProgettoDuplicationPlan"/>.
///
/// La connessione e la transazione sono aperte e committate dal chiamante.
/// </summary>
public class ProgettoDuplicationService
{
    private readonly ProgettoDuplicationRepository _repo;

    public ProgettoDuplicationService(ProgettoDuplicationRepository repo)
    {
        _repo = repo;
    }

    /// <summary>
    /// Esegue la duplica dentro la transazione fornita. Ritorna il nuovo id
    /// progetto. <paramref name="beforeFirstId"/>, qualora il caller voglia
    /// eseguire lavoro prima della prima mutazione, riceve la testata
    /// sorgente.
    /// </summary>
    public virtual int CopyInto(IDbConnection conn, IDbTransaction tx,
        int idProgetto, int idResponsabile, DateTime dataInizio,
        Action<ProgettoDupSource>? beforeFirstId = null)
    {
        // A missing source throws NotFound before any sequence value is drawn or any row is
        // written.
        var source = _repo.LoadSource(conn, tx, idProgetto)
            ?? throw ApiException.NotFound("Progetto non trovato");
        // Runs before any write, so an exception thrown by the hook leaves the database untouched.
        beforeFirstId?.Invoke(source);

        var clearResp = _repo.ClearResponsabileFase(conn, tx);
        // Build draws every new key via NextId in the same transaction, so the whole plan, new
        // project id included, is fixed before insertion.
        var plan = ProgettoDuplicationPlan.Build(source, clearResp,
            idResponsabile, dataInizio,
            seq => _repo.NextId(conn, tx, seq));

        _repo.InsertGraph(conn, tx, plan);
        // These copies run after the graph insert, all in the caller's transaction.
        _repo.CopyDocCollegati(conn, tx, idProgetto, plan.Header.IdProgetto);
        _repo.CopySpreadsheet(conn, tx, idProgetto, plan.Header.IdProgetto);
        _repo.CopyRiferimenti(conn, tx, idProgetto, plan.Header.IdProgetto);
        _repo.CopyCustomData(conn, tx, idProgetto, plan.Header.IdProgetto);

        return plan.Header.IdProgetto;
    }
}
