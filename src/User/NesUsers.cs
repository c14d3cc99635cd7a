/*
 * Pure rules and SQL reads enforce a cap of five users whose IS_NES_UTENTE column is 'Y'. A caller
 * can read the NES ids, overlay the proposed flags with CountAfter and test the resulting total
 * with WithinLimit. Transition then gives the value to write for each user. LockedIds takes update
 * locks on the rows it reads and holds them until the transaction commits, so two sessions that
 * both run it inside a transaction check and write one after the other; Count and Ids take no
 * locks.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Syrilio.User;

/// <summary>
/// Regola di dominio degli utenti NES. Max 5 contemporanei: eccedere si ottiene
/// solo quando una NUOVA flag viene portata a true; lasciare invariate flag già a
/// true non viola mai la regola; portare una flag a false non viola mai la regola.
/// Le regole pure (WithinLimit, CountAfter, Transition) non fanno IO e sono testabili da sole.
/// </summary>
public static class NesUsers
{
    /// <summary>Massimo utenti NES contemporanei.</summary>
    public const int Max = 5;

    /// <summary>NGT_UTENTI.IS_NES_UTENTE è un CHAR(1) 'Y'/'N': unica fonte della semantica.</summary>
    public const string Column = "IS_NES_UTENTE";
    /// <summary>
    /// Every query filters on exactly 'Y', so 'N', NULL or any other value counts as not NES.
    /// </summary>
    private const string Predicate = Column + "='Y'";

    /// <summary>Messaggio stabile esposto se si supera il limite.</summary>
    public static readonly string MaxMessage =
        System.FormattableString.Invariant($"Sono consentiti al massimo {Max} utenti NES.");

    /// <summary>Regola pura: N totali (NES) rispetto al massimo (estratto per test).</summary>
    public static bool WithinLimit(int count) => count <= Max;

    /// <summary>
    /// Conteggio NES "simulato" dopo l'applicazione degli stati proposti,
    /// senza scrivere nulla. Un id non presente in `proposed`
    /// resta com'è.
    /// </summary>
    public static int CountAfter(IEnumerable<int> currentNesIds,
        IReadOnlyDictionary<int, bool> proposed)
    {
        // Base = stato attuale, poi applica ogni flag proposta su di essa.
        var set = new HashSet<int>(currentNesIds);
        // For example, with current {3, 7} and proposed {7: false, 9: true, 3: true}, 7 is
        // removed, 9 is added and 3 is already present, leaving {3, 9} and a result of 2.
        foreach (var (id, nes) in proposed)
        {
            // Because the set is a HashSet, setting true on an id that is already NES changes
            // nothing, and setting false on an id that is not NES is a no-op.
            if (nes) set.Add(id);
            else set.Remove(id);
        }
        // Ids in the current list that are repeated count once.
        return set.Count;
    }

    /// <summary>
    /// Transizione di una flag: restituisce il valore da scrivere,
    /// null se la flag non va toccata (resta com'è).
    /// Disattiva: sempre false. Attiva: true solo se era falsa.
    /// </summary>
    public static bool? Transition(bool wasNes, bool isNes)
    {
        // Portarla a false non viola mai il massimo: forza sempre false.
        if (!isNes) return false;
        // Lasciarla a true da true non viola mai il limite: non toccarla.
        if (wasNes) return null;
        // Da false a true: è l'unico caso che può superare il massimo.
        return true;
    }

    /// <summary>Conteggio corrente degli utenti già marcati NES (snapshot, senza lock).</summary>
    public static int Count(IDbConnection conn) => conn.ExecuteScalar<int>(
        $"SELECT COUNT(ID_UTENTE) FROM NGT_UTENTI WHERE {Predicate}");

    /// <summary>Id degli utenti già marcati NES.</summary>
    public static IReadOnlyList<int> Ids(IDbConnection conn) => conn.Query<int>(
        $"SELECT ID_UTENTE FROM NGT_UTENTI WHERE {Predicate} ORDER BY ID_UTENTE").ToList();

    /// <summary>
    /// Id degli utenti NES con lock delle righe lette: UPDLOCK,HOLDLOCK mantengono
    /// i lock fino al COMMIT di `tx`, così due admin concorrenti restano seriali.
    /// </summary>
    public static IReadOnlyList<int> LockedIds(IDbConnection conn, IDbTransaction tx) => conn.Query<int>(
        $"SELECT ID_UTENTE FROM NGT_UTENTI WITH (UPDLOCK,HOLDLOCK) WHERE {Predicate}",
        transaction: tx).ToList();
}
