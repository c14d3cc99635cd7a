using Microsoft.AspNetCore.Mvc;
using Syrilio.Api.Documenti.OnlyOffice;
using Syrilio.Auth;
using Syrilio.Documenti.Archivio;
using Syrilio.Privilegi;

namespace Syrilio.Documenti.Estratti;

/// <summary>
/// Portale documenti, categoria "I miei estratti": i documenti estratti
/// dall'utente.
/// </summary>
[ApiController]
[Route("api/documenti/estratti")]
public sealed class EstrattiController(EstrattiRepository repo, DocArchivioRepository archivio,
                                       CurrentUser current, OnlyOfficeEditLease lease) : ControllerBase
{
    /// <summary>I documenti estratti dall'utente. Le righe archivio passano
    /// dallo stesso controllo del download (IsDocumentReadable); per le
    /// righe OnlyOffice segnala se l'editor dell'utente è aperto.</summary>
    [HttpGet]
    public List<EstrattoItem> Mine()
    {
        var user = current.RequireUser();
        // ScopeKords has to list every kord that Scope reads, because a kord missing from the
        // dictionary counts as no privilege.
        var (includeA, origini, writable) = Scope(current.PrivsForKordApps(ScopeKords));
        var items = repo.ForUser(user.Id, includeA, origini, writable);
        var admin = current.HasDocumentiPers1();
        // Archive rows stay only if they pass the same readability check as the download. The
        // editor lease is checked only for OnlyOffice rows with a file id, and FileId 0 means
        // there is none.
        return items
            .Where(i => i.Kind != EstrattiRepository.KindArchivio
                || archivio.IsDocumentReadable(i.IdDocumento.GetValueOrDefault(), user.Id, admin))
            .Select(i => i.OnlyOffice && i.FileId > 0 && lease.IsEditorOpen(i.FileId, user.Id)
                ? i with { EditorOpen = true } : i)
            .ToList();
    }

    /// <summary>Categorie visibili: Execute sul privilegio di categoria (KO 12
    /// Archivio + i moduli Origine). <c>writable</c> = quali di quelle
    /// sono modificabili (Update).</summary>
    public static (bool includeArchivio, IReadOnlyCollection<int> origini,
        IReadOnlySet<int> writable) Scope(IReadOnlyDictionary<int, Privilegi.Privilegi> privs)
    {
        Privilegi.Privilegi grant(int kord) => privs.TryGetValue(kord, out var p) ? p : Privilegi.Privilegi.None;
        var includeA = Perm.Execute.GrantedBy(grant(12));
        var origini = EstrattiSql.Modules.Select(m => m.Origine)
            .Where(kord => Perm.Execute.GrantedBy(grant(kord))).ToArray();
        // Update counts only on categories already visible through Execute, so writable is always
        // a subset of origini.
        var writable = origini.Where(kord => Perm.Update.GrantedBy(grant(kord))).ToHashSet();
        return (includeA, origini, writable);
    }

    /// <summary>Le categorie di cui Scope legge i privilegi: l'archivio
    /// (KO 12) e i moduli Origine.</summary>
    public static readonly int[] ScopeKords =
        [12, .. EstrattiSql.Modules.Select(m => m.Origine)];
}
