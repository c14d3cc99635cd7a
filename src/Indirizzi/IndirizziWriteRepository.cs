/*
 * Reads and rewrites the addresses of one account in GCF_ANAGRAFICA_INDIRIZZI. ExistingIds gives
 * the service the current ids for its checks. ReconcileIndirizzi opens its own connection and
 * transaction, reads row versions under lock and gets a plan from KnownRowsReconcile. It then
 * inserts nodes with negative keys, updates the planned keys and deletes the planned ids. Any
 * update or delete that touches no row throws before Commit, so disposing the transaction discards
 * every earlier write.
 */
using Dapper;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Indirizzi;

/// <summary>
/// SQL del foglio 'Gestione Indirizzi Legali' (ANAGRAFICA_CNT_S, VB6), un conto per foglio in
/// reconcile per chiave: <c>key&lt;0</c> nuovo da inserire, <c>key&gt;=0</c> esistente da
/// aggiornare secondo il piano del reconcile.
/// </summary>
public class IndirizziWriteRepository
{
    private const string SeqName = "GCFN_ID_INDIRIZZO";

    private readonly IDbConnectionFactory _db;

    public IndirizziWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Id degli indirizzi esistenti del conto, per separare update e insert nel reconcile.</summary>
    public virtual IReadOnlyList<int> ExistingIds(int idConto)
    {
        // This is a plain read outside any transaction; the reconcile rereads the versions under
        // lock, so this list only serves the service's up-front checks.
        using var conn = _db.Create();
        return conn.Query<int>("SELECT ID_INDIRIZZO FROM GCF_ANAGRAFICA_INDIRIZZI WHERE ID_CONTO=@idConto",
            new { idConto }).ToList();
    }

    /// <summary>
    /// Reconcile degli indirizzi: insert per i nodi temporanei (con id dalla sequenza GCFN_ID_INDIRIZZO),
    /// update per gli esistenti previsti dal piano, delete per gli esistenti non più presenti.
    /// Conflicts: un update o delete fallito (riga sparita o cambiata da un'altra sessione) abortisce
    /// l'intera transazione.
    /// </summary>
    public virtual void ReconcileIndirizzi(int idConto, IReadOnlyList<IndirizzoNodeForm> desired,
        IReadOnlyList<KnownRow> known)
    {
        using var conn = _db.Create();
        // The connection must be open before BeginTransaction, and every statement below runs on
        // tx.
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Versioni lette sotto lock prima di calcolare il piano.
        var existing = IndirizziVersions.ReadForUpdate(conn, tx, idConto);
        // The plan compares the desired keys and the client's known rows against the versions just
        // locked, so it reflects the rows as they are now.
        var plan = KnownRowsReconcile.Plan(desired.Select(n => n.Key), known, existing,
            IndirizziVersions.Conflict);
        // Negative keys are temporary client ids. Each new row takes a fresh sequence id, and the
        // temporary key is never stored.
        foreach (var node in desired.Where(x => x.Key < 0))
        {
            int id = Sequences.NextId(conn, tx, SeqName);
            conn.Execute("""
                INSERT INTO GCF_ANAGRAFICA_INDIRIZZI
                  (ID_INDIRIZZO, ID_CONTO, ID_TIPO_INDIRIZZO, RAGIONE_SOCIALE, DESCR_INDIRIZZO, INDIRIZZO,
                   CAP, COMUNE, COD_PROVINCIA, COD_STATO, TELEFONO, FAX, CELLULARE, E_MAIL, NOTE)
                VALUES
                  (@id, @idConto, @idTipo, @ragioneSociale, @descr, @indirizzo,
                   @cap, @comune, @codProvincia, @codStato, @telefono, @fax, @cellulare, @email, @note)
                """, Params(id, idConto, node), tx);
        }
        // Only keys listed in plan.FullUpdates are rewritten, and every column is overwritten from
        // the form.
        foreach (var node in desired.Where(x => plan.FullUpdates.Contains(x.Key)))
        {
            // Zero affected rows means the row is gone or no longer belongs to this account. The
            // throw leaves the transaction uncommitted.
            if (conn.Execute("""
                UPDATE GCF_ANAGRAFICA_INDIRIZZI SET
                  ID_TIPO_INDIRIZZO=@idTipo, RAGIONE_SOCIALE=@ragioneSociale, DESCR_INDIRIZZO=@descr,
                  INDIRIZZO=@indirizzo, CAP=@cap, COMUNE=@comune, COD_PROVINCIA=@codProvincia,
                  COD_STATO=@codStato, TELEFONO=@telefono, FAX=@fax, CELLULARE=@cellulare, E_MAIL=@email, NOTE=@note
                WHERE ID_INDIRIZZO=@id AND ID_CONTO=@idConto
                """, Params(node.Key, idConto, node), tx) == 0)
            {
                throw ApiException.Conflict(IndirizziVersions.Conflict.Modified);
            }
        }
        // Deletes come from the plan, not from desired, so they cover existing rows missing from
        // the submitted list.
        foreach (var id in plan.Deletes)
        {
            if (conn.Execute("DELETE FROM GCF_ANAGRAFICA_INDIRIZZI WHERE ID_INDIRIZZO=@id AND ID_CONTO=@idConto",
                new { id, idConto }, tx) == 0)
            {
                throw ApiException.Conflict(IndirizziVersions.Conflict.Modified);
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Parameter names match the SQL placeholders. Only the description is trimmed; other strings,
    /// and nulls, are written as received.
    /// </summary>
    private static object Params(int id, int idConto, IndirizzoNodeForm n) => new
    {
        id, idConto,
        idTipo = n.IdTipoIndirizzo,
        ragioneSociale = n.RagioneSociale,
        descr = n.DescrIndirizzo?.Trim(),
        indirizzo = n.Indirizzo,
        cap = n.Cap,
        comune = n.Comune,
        codProvincia = n.CodProvincia,
        codStato = n.CodStato,
        telefono = n.Telefono,
        fax = n.Fax,
        cellulare = n.Cellulare,
        email = n.Email,
        note = n.Note,
    };
}
