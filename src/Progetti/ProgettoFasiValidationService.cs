/*
 * Gives ProgettoFasiValidator its database facts for one project. Validate opens a connection from
 * the fasi repository and starts a transaction on it. It then passes the validator a DbFacts that
 * sends every fact query through that same connection and transaction, scoped to the project id
 * where the query takes one. Both are disposed when Validate returns, and the transaction is never
 * committed.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

// Runs the staged-fasi validator against the database: holds one
// connection plus one transaction open while the validator runs, so the
// project's current facts (fase tree, interfacce, project dates) are read
// through this same transaction.
public class ProgettoFasiValidationService
{
    private readonly FasiWriteRepository _fasi;
    private readonly FasiStructuralOpsRepository _structural;
    private readonly InterfacceWriteRepository _interfacce;

    public ProgettoFasiValidationService(
        FasiWriteRepository fasi,
        FasiStructuralOpsRepository structural,
        InterfacceWriteRepository interfacce)
    {
        _fasi = fasi;
        _structural = structural;
        _interfacce = interfacce;
    }

    /// <summary>
    /// The connection and transaction exist only while the synchronous validator call runs. Nothing
    /// may keep the DbFacts after that, because both are disposed on return.
    /// </summary>
    public virtual List<ProgettoChildIssue> Validate(int idProgetto, ProgettoFasiStaged staged, FaseEditContext ctx)
    {
        using var conn = _fasi.OpenConnection();
        using var tx = conn.BeginTransaction();
        return ProgettoFasiValidator.Validate(staged, new DbFacts(this, conn, tx, idProgetto), ctx);
    }

    /// <summary>
    /// Maps the validator's fact interface onto the service's three repositories. It holds the
    /// service only to reach those private repository fields.
    /// </summary>
    private sealed class DbFacts : IProgettoFasiFacts
    {
        private readonly ProgettoFasiValidationService _s;
        private readonly System.Data.IDbConnection _conn;
        private readonly System.Data.IDbTransaction _tx;
        private readonly int _idProgetto;

        public DbFacts(ProgettoFasiValidationService s, System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int idProgetto)
        {
            _s = s;
            _conn = conn;
            _tx = tx;
            _idProgetto = idProgetto;
        }

        public (DateTime? DataInizio, DateTime? DataFine)? ProjectDates() => _s._fasi.ProjectDates(_conn, _tx, _idProgetto);
        /// <summary>
        /// Only the second element of the repository's tuple is exposed, as the responsabile's
        /// dipendente id.
        /// </summary>
        public int? ProjectResponsabileDipendente() => _s._structural.ProjectResponsabileDipendente(_conn, _tx, _idProgetto).Item2;
        public int? UtenteDipendente(int idUtente) => _s._structural.UtenteDipendente(_conn, _tx, idUtente);
        public List<FaseTreeRow> Tree() => _s._structural.LoadTree(_conn, _tx, _idProgetto);

        public Dictionary<int, FasePriorRow> Fasi(IReadOnlyCollection<int> ids)
        {
            var result = new Dictionary<int, FasePriorRow>();
            foreach (var (id, row) in _s._fasi.LoadEditable(_conn, _tx, ids))
            {
                // A row without ID_PROGETTO reads as -1 and is dropped, the same as a row of
                // another project. Callers therefore get only this project's fasi, and a missing
                // key means the fase was not found here.
                if (Cols.IntOr(row, "ID_PROGETTO", -1) != _idProgetto)
                {
                    continue;
                }

                // A null COD_FASE, RIESAME or AVANZAMENTO_MANUALE becomes an empty string.
                // DESCR_TIPO_FASE stays nullable for the label fallback.
                result[id] = new FasePriorRow(
                    Cols.Str(row, "COD_FASE") ?? "",
                    Cols.Str(row, "DESCR_TIPO_FASE"),
                    Cols.Str(row, "RIESAME") ?? "",
                    Cols.Str(row, "AVANZAMENTO_MANUALE") ?? "",
                    FasiWriteService.PriorForm(row));
            }

            return result;
        }

        public Dictionary<int, TipoFaseRow> TipiFase(IReadOnlyCollection<int> ids) => _s._structural.LoadTipiFase(_conn, _tx, ids);
        /// <summary>
        /// True when the checklist type has at least one template row.
        /// </summary>
        public bool ChecklistHasTemplates(int idTipoCklist) => _s._structural.ChecklistTemplates(_conn, _tx, idTipoCklist).Count > 0;

        public FaseDeleteRow? FaseForDelete(int idFase)
        {
            var row = _s._structural.ReadFaseForDelete(_conn, _tx, idFase);
            // A fase of another project is reported as absent, exactly like a missing one.
            return row == null || row.IdProgetto != _idProgetto ? null : row;
        }

        public FaseReferenceFlags FaseReferences(int idFase) => _s._structural.LoadFaseReferences(_conn, _tx, idFase);
        public InterfTipoFlags? InterfTipo(int idTipoInterf) => _s._interfacce.TipoFlags(_conn, _tx, idTipoInterf);
        public List<(int IdInterf, int? IdDipendente)> Interfacce() => _s._interfacce.ProjectRows(_conn, _tx, _idProgetto);
        public List<InterfDeleteCandidate> InterfDeleteCandidates(IReadOnlyList<int> ids) => _s._interfacce.DeleteCandidates(_conn, _tx, _idProgetto, ids);
    }
}
