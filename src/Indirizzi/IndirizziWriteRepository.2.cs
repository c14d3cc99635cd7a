using Dapper;
using Syrilio.Clifor;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Indirizzi;

/// <summary>
/// Reconciliation of the Addresses section. Rows travel with their key: (id_indirizzo, conto).
/// A negative key → INSERT, known with changed fields → UPDATE, rows no longer requested → DELETE;
/// a row that no longer exists or belongs to another conto is a concurrent change and answers with a conflict.
/// </summary>
public class IndirizziWriteRepository {
    private const string SeqName = "GCFN_ID_INDIRIZZO";
    private readonly IDbConnectionFactory _db;

    public IndirizziWriteRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>Existing ids of the conto.</summary>
    public virtual IReadOnlyList<int> ExistingIds(int idConto) {
        using var conn = _db.Create();
        return conn.Query<int>("SELECT ID_INDIRIZZO FROM GCF_ANAGRAFICA_INDIRIZZI WHERE ID_CONTO=@idConto",
            new { idConto }).ToList();
    }

    public virtual void ReconcileIndirizzi(int idConto, IReadOnlyList<IndirizzoNodeForm> desired,
        IReadOnlyList<KnownRow> known) {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Conto-scoped read: a known id that migrated to another conto is a concurrent deletion.
        var versions = IndirizziVersions.ReadForUpdate(conn, tx, idConto);
        var plan = KnownRowsReconcile.Plan(desired.Select(n => n.Key), known, versions, IndirizziVersions.Conflict);
        // Every negative key is inserted with a fresh sequence id, so two rows with the same
        // negative key become two addresses.
        foreach (var n in desired.Where(x => x.Key < 0)) {
            var id = Sequences.NextId(conn, tx, SeqName);
            conn.Execute(@"
                INSERT INTO GCF_ANAGRAFICA_INDIRIZZI
                  (ID_INDIRIZZO, ID_CONTO, ID_TIPO_INDIRIZZO, RAGIONE_SOCIALE, DESCR_INDIRIZZO, INDIRIZZO,
                   CAP, COMUNE, COD_PROVINCIA, COD_STATO, TELEFONO, FAX, CELLULARE, E_MAIL, NOTE)
                VALUES
                  (@id, @idConto, @idTipo, @ragioneSociale, @descr, @indirizzo,
                   @cap, @comune, @codProvincia, @codStato, @telefono, @fax, @cellulare, @email, @note)", Params(id, idConto, n), tx);
        }
        foreach (var n in desired.Where(x => plan.FullUpdates.Contains(x.Key))) {
            // Conto-scoped write: the conflict covers the deleted-on-another-conto row too.
            if (conn.Execute(@"
                UPDATE GCF_ANAGRAFICA_INDIRIZZI SET
                  ID_TIPO_INDIRIZZO=@idTipo, RAGIONE_SOCIALE=@ragioneSociale, DESCR_INDIRIZZO=@descr,
                  INDIRIZZO=@indirizzo, CAP=@cap, COMUNE=@comune, COD_PROVINCIA=@codProvincia,
                  COD_STATO=@codStato, TELEFONO=@telefono, FAX=@fax, CELLULARE=@cellulare, E_MAIL=@email, NOTE=@note
                WHERE ID_INDIRIZZO=@id AND ID_CONTO=@idConto", Params(n.Key, idConto, n), tx) == 0)
                throw ApiException.Conflict(IndirizziVersions.Conflict.Modified);
        }
        foreach (var id in plan.Deletes) {
            // Same rule as updates: a missing row aborts the whole reconciliation.
            if (conn.Execute("DELETE FROM GCF_ANAGRAFICA_INDIRIZZI WHERE ID_INDIRIZZO=@id AND ID_CONTO=@idConto",
                    new { id, idConto }, tx) == 0)
                throw ApiException.Conflict(IndirizziVersions.Conflict.Modified);
        }
        tx.Commit();
    }

    /// <summary>
    /// Only the description is trimmed; other fields are stored exactly as submitted.
    /// </summary>
    private static object Params(int id, int idConto, IndirizzoNodeForm n) => new {
        id, idConto, idTipo = n.IdTipoIndirizzo, n.RagioneSociale, descr = n.DescrIndirizzo?.Trim(),
        n.Indirizzo, n.Cap, n.Comune, n.CodProvincia, n.CodStato, n.Telefono, n.Fax, n.Cellulare,
        email = n.Email, n.Note,
    };
}
