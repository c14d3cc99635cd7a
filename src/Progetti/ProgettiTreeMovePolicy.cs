using System.Collections.Generic;
using System.Linq;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Regole per lo spostamento di un progetto nell'albero FTree. Logica pura: nessuna dipendenza
/// da database o da servizi, cosi' puo' essere verificata in isolamento.
///
/// Regole gestite:
/// - solo Pers.3 (responsabile della destinazione) o Admin possono spostare i progetti;
/// - il progetto di destinazione (progetto padre) puo' anche mancare (radice);
/// - non puo' spostarsi dentro sé stesso;
/// - non puo' spostarsi sotto un discendente di sé (rilevamento ciclo);
/// - non puo' spostarsi nello stesso progetto padre attuale.
/// </summary>
public static class ProgettiTreeMovePolicy
{
    /// <summary>Messaggio di negazione per privilegi insufficienti.</summary>
    public const string DeniedMessage = "Attenzione! L'operazione non può essere eseguita in quanto non si possiedono i privilegi necessari";

    /// <summary>
    /// IdPadre null marks a root node. IdResponsabile is compared to userId for the Pers.3 check.
    /// </summary>
    public sealed record Node(int Id, int? IdPadre, int? IdResponsabile);

    /// <summary>
    /// Convalida lo spostamento di <paramref name="sourceId"/> sotto <paramref name="targetId"/>.
    /// Se lo spostamento non e' consentito lancia <see cref="ApiException"/>:
    /// <list type="bullet">
    /// <item><description><see cref="ApiException.Forbidden"/> se l'utente non possiede i privilegi
    /// (<paramref name="pers3"/> assente e <paramref name="isAdmin"/> falso) oppure e' Pers.3 ma non
    /// responsabile del progetto di destinazione;</description></item>
    /// <item><description><see cref="ApiException.NotFound"/> se il progetto sorgente non esiste;</description></item>
    /// <item><description><see cref="ApiException.Validation"/> per destinazione inesistente o
    /// operazioni invalide (auto-spostamento, stesso padre, ciclo).</description></item>
    /// </list>
    /// </summary>
    public static void Validate(int sourceId, int? targetId, int userId, bool isAdmin, bool pers3, IReadOnlyList<Node> tree)
    {
        if (!isAdmin && !pers3)
        {
            throw ApiException.Forbidden(DeniedMessage);
        }

        // ToDictionary throws if two nodes share an Id, so the tree must hold unique Ids. With an
        // empty tree every source is reported as not found.
        Dictionary<int, Node> byId = tree.ToDictionary(n => n.Id);

        if (!byId.TryGetValue(sourceId, out Node? source))
        {
            throw ApiException.NotFound("Progetto non trovato");
        }

        Node? target = null;
        // A null targetId means the root, and target then stays null.
        if (targetId.HasValue && !byId.TryGetValue(targetId.Value, out target))
        {
            throw ApiException.Validation("idProgettoPadre", "Progetto di destinazione non trovato");
        }

        // This runs after the existence check, so a self-target has already been found in the
        // tree.
        if (targetId == sourceId)
        {
            throw ApiException.Validation("idProgettoPadre", "Impossibile spostare un progetto dentro sé stesso");
        }

        // Null equals null here, so moving a root project to the root is rejected as "already
        // there".
        if (source.IdPadre == targetId)
        {
            throw ApiException.Validation("idProgettoPadre", "Il progetto si trova già nella destinazione scelta");
        }

        // Rileva il ciclo: risalendo dalla destinazione non puo' mai incontrare la sorgente.
        if (target is not null)
        {
            // visited stops the walk if the stored parent links already loop. Such a loop without
            // the source does not throw.
            HashSet<int> visited = new();
            Node? cursor = target;
            while (cursor is not null && visited.Add(cursor.Id))
            {
                if (cursor.Id == sourceId)
                {
                    throw ApiException.Validation("idProgettoPadre", "Impossibile spostare un progetto sotto un suo discendente");
                }

                // A parent Id missing from the tree ends the walk as if a root were reached.
                cursor = cursor.IdPadre.HasValue && byId.TryGetValue(cursor.IdPadre.Value, out Node? p) ? p : null;
            }
        }

        // Pers.3 puo' spostare solo dentro progetti di sua competenza (responsabile).
        if (pers3 && !isAdmin && !(target is not null && target.IdResponsabile == userId))
        {
            // This check runs last, so a Pers.3 user may first get NotFound or Validation errors.
            // A Pers.3 user can never move to the root, because target is null there.
            throw ApiException.Forbidden(DeniedMessage);
        }
    }
}
