/*
 * Writes hourly cost rows for an event, one transaction per call, and recalculates the event
 * header's total cost in that same transaction. Create takes its key from a named sequence,
 * inserts the row, recomputes the total, then rereads the row under an update lock to build its
 * version. Update and delete share one flow: lock and reread the row, treat a row of another event
 * as missing, check the caller's expected version when one is given, change the row, recompute and
 * commit. Virtual members are seams that tests can override.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Evento
{
    /// <summary>Scrittura dei costi ad ore (EVA_COSTI). La chiave (ID_COSTO) arriva da una
    /// sequenza, non tramite l'identità della tabella. Ogni scrittura
    /// ricalcola il totale del costo ad ore sulla testata (<c>COSTO_TOTALE</c>).</summary>
    public class CostiWriteRepository
    {
        /// <summary>
        /// Connection factory; every public call opens and disposes its own connection.
        /// </summary>
        private readonly IDbConnectionFactory _db;
        public CostiWriteRepository(IDbConnectionFactory db) { _db = db; }

        /// <summary>
        /// Sequence name passed to Sequences.NextId when a new cost row needs its key.
        /// </summary>
        public const string SeqCosto = "EVAN_ID_COSTO";

        /// <summary>
        /// Same as CreateVersioned, but the version string is discarded.
        /// </summary>
        public int Create(int idEvento, EventoCostoForm f)
            => CreateVersioned(idEvento, f).Id;

        /// <summary>Creazione che restituisce anche la versione della riga appena salvata.</summary>
        public (int Id, string? Version) CreateVersioned(int idEvento, EventoCostoForm f)
        {
            // Opens the connection through the factory directly, not through OpenConnection, so
            // overriding that seam does not affect creation.
            using var conn = _db.Create(); conn.Open();
            using var tx = conn.BeginTransaction();
            // The key is drawn inside the write transaction, on the same connection as the insert.
            int id = Syrilio.Common.Sequences.NextId(conn, tx, SeqCosto);
            conn.Execute(@"INSERT INTO EVA_COSTI (ID_COSTO, ID_EVENTO, DATA, ID_TIPO_COSTO, ID_DIPENDENTE, ID_ARTICOLO, ORE, PREZZO, COD_UM, NOTE)
              VALUES (@id, @idEvento, @data, @idTipoCosto, @idDipendente, @idArticolo, @ore, @prezzo, @codUm, @note)", Args(f, id, idEvento), tx);
            // Calls RecomputeTotal directly rather than the virtual RecomputeCostoTotale, so an
            // override of that seam is not used on create.
            RecomputeTotal(conn, tx, idEvento);
            // The version comes from a locked reread taken before the commit, so it matches the
            // row exactly as it was saved.
            var version = RowVersion.Of(LoadForWrite(conn, tx, id), VersionColumns);
            tx.Commit();
            return (id, version);
        }

        /// <summary>
        /// Unversioned overload: it skips the version check and returns the affected count, which
        /// is 0 when the row is missing or belongs to another event; it does not throw.
        /// </summary>
        public int Update(int idEvento, int idCosto, EventoCostoForm f)
            => UpdateCore(idEvento, idCosto, f, expectedVersion: null).Count;

        /// <summary>
        /// Unversioned delete: returns 0 instead of throwing when nothing matched.
        /// </summary>
        public int Delete(int idEvento, int idCosto)
            => DeleteCore(idEvento, idCosto, expectedVersion: null);

        /// <summary>Update che restituisce anche la nuova versione della riga salvata.</summary>
        public string? Update(int idEvento, int idCosto, EventoCostoForm f, string? expectedVersion)
        {
            var (count, version) = UpdateCore(idEvento, idCosto, f, expectedVersion);
            // A zero count from the core becomes a not-found error carrying the cost id.
            if (count == 0) throw ApiException.NotFound(NotFound(idCosto));
            return version;
        }

        public void Delete(int idEvento, int idCosto, string? expectedVersion)
        {
            if (DeleteCore(idEvento, idCosto, expectedVersion) == 0)
                throw ApiException.NotFound(NotFound(idCosto));
        }

        /// <summary>
        /// Returns the updated-row count and, only when an expected version was given, the version
        /// after the update.
        /// </summary>
        private (int Count, string? Version) UpdateCore(int idEvento, int idCosto, EventoCostoForm f, string? expectedVersion)
        {
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            var current = LockedRow(conn, tx, idEvento, idCosto, expectedVersion);
            // Returns early for a missing or foreign row; the transaction is disposed without a
            // commit, so nothing changes.
            if (current == null) return (0, null);
            var (msg, sub) = Wording(idCosto);
            // Compares the expected version with the current row's VersionColumns; how a mismatch
            // is reported is decided in RowVersion.
            RowVersion.Ensure(expectedVersion, current, VersionColumns, msg, sub);
            int n = UpdateRow(conn, tx, idEvento, idCosto, f);
            // The total is recomputed after the update so the header reflects the new hours and
            // price.
            RecomputeCostoTotale(conn, tx, idEvento);
            // Nuova versione da una rilettura fresca, stessa transazione.
            var version = expectedVersion == null ? null : RowVersion.Of(LoadForWrite(conn, tx, idCosto), VersionColumns);
            tx.Commit();
            return (n, version);
        }

        /// <summary>
        /// Same lock, check and mutate flow as UpdateCore; returns the number of deleted rows.
        /// </summary>
        private int DeleteCore(int idEvento, int idCosto, string? expectedVersion)
        {
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            var current = LockedRow(conn, tx, idEvento, idCosto, expectedVersion);
            if (current == null) return 0;
            var (msg, sub) = Wording(idCosto);
            RowVersion.Ensure(expectedVersion, current, VersionColumns, msg, sub);
            int n = DeleteRow(conn, tx, idEvento, idCosto);
            // Recomputes after the delete so the removed row's hours times price drop out of the
            // header total.
            RecomputeCostoTotale(conn, tx, idEvento);
            tx.Commit();
            return n;
        }

        /// <summary>
        /// Not-found text, e.g. "Costo 42 inesistente" for id 42.
        /// </summary>
        private static string NotFound(int idCosto) => $"Costo {idCosto} inesistente";

        /// <summary>Testi del conflitto di versione per il costo indicato.</summary>
        private static (string Message, string Subject) Wording(int idCosto)
            => RowVersion.Wording($"Il costo N.ro {idCosto}", 'o');

        /// <summary>Rilettura con lock: una riga che appartiene a un altro evento è trattata
        /// come inesistente.</summary>
        private IDictionary<string, object?>? LockedRow(IDbConnection conn, IDbTransaction tx,
            int idEvento, int idCosto, string? expectedVersion)
        {
            // The UPDLOCK taken here lasts until commit or rollback, so a concurrent writer on the
            // same row waits between this check and the write.
            var current = LoadForWrite(conn, tx, idCosto);
            if (expectedVersion == null)
                return current != null && Cols.IntOr(current, "ID_EVENTO", 0) == idEvento ? current : null;
            // With a version, ownership and existence are checked by EnsureOwned, using a
            // predicate on ID_EVENTO.
            return RowVersion.EnsureOwned(expectedVersion, current,
                r => Cols.IntOr(r, "ID_EVENTO", 0) == idEvento, NotFound(idCosto), Wording(idCosto).Subject);
        }

        // ---- Seams del controllo di concorrenza ----

        /// <summary>Colonne che compongono la versione della riga.</summary>
        public static readonly IReadOnlyList<string> VersionColumns =
            new[] { "DATA", "ID_TIPO_COSTO", "ID_DIPENDENTE", "ID_ARTICOLO", "ORE", "PREZZO", "COD_UM", "NOTE" };
        /// <summary>
        /// Selects ID_EVENTO for the ownership check, plus the version columns; ID_EVENTO itself is
        /// not part of the version.
        /// </summary>
        private static readonly string LoadForWriteSql = "SELECT ID_EVENTO, " + string.Join(", ", VersionColumns)
            + " FROM EVA_COSTI WITH (UPDLOCK, ROWLOCK) WHERE ID_COSTO = @idCosto";

        /// <summary>Seam: la connessione della scrittura (override mirati nei test).</summary>
        public virtual IDbConnection OpenConnection() { var c = _db.Create(); c.Open(); return c; }
        /// <summary>Rilettura di versione con lock, dentro la transazione di scrittura.</summary>
        public virtual IDictionary<string, object?>? LoadForWrite(IDbConnection conn, IDbTransaction? tx, int idCosto)
            => ((IDictionary<string, object?>?)conn.QueryFirstOrDefault(LoadForWriteSql, new { idCosto }, tx))?.AsDict();

        /// <summary>Seam delle mutazioni, filtrate per ID_COSTO e ID_EVENTO.</summary>
        public virtual int UpdateRow(IDbConnection conn, IDbTransaction? tx, int idEvento, int idCosto, EventoCostoForm f)
            => conn.Execute(@"UPDATE EVA_COSTI SET DATA=@data, ID_TIPO_COSTO=@idTipoCosto, ID_DIPENDENTE=@idDipendente,
                     ID_ARTICOLO=@idArticolo, ORE=@ore, PREZZO=@prezzo, COD_UM=@codUm, NOTE=@note
              WHERE ID_COSTO=@id AND ID_EVENTO=@idEvento", Args(f, idCosto, idEvento), tx);
        /// <summary>
        /// The delete also filters on ID_EVENTO, so a mismatched event deletes nothing.
        /// </summary>
        public virtual int DeleteRow(IDbConnection conn, IDbTransaction? tx, int idEvento, int idCosto)
            => conn.Execute("DELETE FROM EVA_COSTI WHERE ID_COSTO=@idCosto AND ID_EVENTO=@idEvento", new { idCosto, idEvento }, tx);

        /// <summary>Ricalcolo costo totale (seam).</summary>
        protected virtual void RecomputeCostoTotale(IDbConnection conn, IDbTransaction tx, int idEvento)
            => RecomputeTotal(conn, tx, idEvento);

        /// <summary>
        /// Property names become the SQL @ parameters; id carries the row key used by both INSERT
        /// and UPDATE.
        /// </summary>
        private static object Args(EventoCostoForm f, int key, int idEvento)
            => new { key, id = key, idEvento, data = f.Data, f.IdTipoCosto, f.IdDipendente, f.IdArticolo, ore = f.Ore, prezzo = f.Prezzo, codUm = f.CodUm, note = f.Note };

        /// <summary>
        /// The total is COSTO_FISSO (0 when null) plus the sum of ORE*PREZZO over the event's rows
        /// (0 when there are none); e.g. a fixed cost of 100 with rows of 2h×30 and 1.5h×20 gives
        /// 100+60+30=190.
        /// </summary>
        internal static void RecomputeTotal(IDbConnection conn, IDbTransaction tx, int idEvento)
            => conn.Execute(@"UPDATE EVA_TESTATA_EVENTO
              SET COSTO_TOTALE = ISNULL(COSTO_FISSO, 0)
                  + ISNULL((SELECT SUM(ORE * PREZZO) FROM EVA_COSTI WHERE ID_EVENTO = @idEvento), 0)
              WHERE ID_EVENTO = @idEvento", new { idEvento }, tx);
    }
}
