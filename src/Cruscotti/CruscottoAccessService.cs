/*==================================================================
 *  SyrilioApi — CRUSCOTTI (.NET 10). Accesso per-UTENTE.
 *  L'ID è la parte di URL cambiata dall'utente SENZA verifiche → ogni azione
 *  RIESEGUE le query repository in SQL (mai fidarsi di parametri lato client).
 *  Visibilità = solo id che compaiono nell'albero dell'utente (tag 69);
 *  id fuori albero → NotFound/null. QappUrl apre la tab Qapp e ne ritorna l'URL.
 *================================================================*/
namespace Syrilio.Cruscotti;

/// <summary>
/// Every public action takes the caller's user id and checks it against that user's tree before
/// reading a detail, so an id edited in the URL never reaches data outside the tree.
/// </summary>
public class CruscottoAccessService
{
    private readonly CruscottiRepository _repo;
    private readonly CruscottoQueryService _query;
    private readonly CruscottoQappService _qapp;

    public CruscottoAccessService(CruscottiRepository repo, CruscottoQueryService query, CruscottoQappService qapp)
    { _repo = repo; _query = query; _qapp = qapp; }

    /// <summary>Albero visibile all'utente (tag 69). Base dell’indice e controllo accesso.</summary>
    public List<CruscottoNode> Tree(int userId) => _repo.Tree(userId, 69);

    /// <summary>
    /// Reloads the whole tree on each call, so visibility follows the current menu instead of
    /// anything cached or sent by the client.
    /// </summary>
    private bool IsVisible(int userId, int id) => Tree(userId).Any(n => n.Id == id);

    /// <summary>Intestazione (optDescriptionFromClient): null se id non in albero/assente.</summary>
    public CruscottoHeaderDto? Header(int userId, int id)
    {
        // Visibility comes before the detail lookup, so an id outside the tree and an id with no
        // row both give null and cannot be told apart.
        if (!IsVisible(userId, id)) return null;
        var detail = _repo.Detail(id);
        return detail is null ? null : CruscottoHeaderDto.From(detail);
    }

    /// <summary>Dati (optLoadTableFromClient): RIESEGUE la query in SQL per l'id dell'utente.</summary>
    public DataResult Data(int userId, int id)
    {
        if (!IsVisible(userId, id)) return new DataResult(DataOutcome.NotFound, null);
        var detail = _repo.Detail(id);
        if (detail is null) return new DataResult(DataOutcome.NotFound, null);
        // Only type 1 carries a stored query; any other type answers NotQuery without running
        // anything.
        if (detail.Tipo != 1) return new DataResult(DataOutcome.NotQuery, null);
        // The query is named by the stored code, never by client input, and runs with the user id
        // passed in.
        var run = _query.Run(detail.CodiceQuery, userId);
        var layout = CruscottoLayout.Build(_repo.LayoutBlobs(id), detail.ViewType, detail.IsShowChart, run.Columns);
        return new DataResult(DataOutcome.Ok, new CruscottoDataResponse(run.Columns, run.Rows, layout));
    }

    /// <summary>QappUrl: risolve l'id nel comando Qapp e apre la tab Qapp → ritorna il suo URL;
    /// NotFound/NotQapp se non esegue.</summary>
    public async Task<QappUrlResult> QappUrl(int userId, int id, CancellationToken ct = default)
    {
        if (!IsVisible(userId, id)) return new QappUrlResult(QappOutcome.NotFound, null);
        var detail = _repo.Detail(id);
        if (detail is null) return new QappUrlResult(QappOutcome.NotFound, null);
        // Type 3 needs a command id; null and 0 both count as absent and give NotQapp.
        if (detail.Tipo != 3 || detail.IdQappCommand is null or 0) return new QappUrlResult(QappOutcome.NotQapp, null);
        var tab = await _qapp.OpenAsync(detail.IdQappCommand.Value, detail.Id, userId, ct);
        // A null tab is reported as NotFound rather than NotQapp.
        return tab is null ? new QappUrlResult(QappOutcome.NotFound, null) : new QappUrlResult(QappOutcome.Ok, tab.Url, tab.Message, tab.ErrorMessage);
    }
}
