/*
 * Writes project rows in PRG_PROGETTI with Dapper. It creates a row with a counter-derived id,
 * reparents a node, restamps PROF_ID over a subtree, and updates the header with an optimistic
 * check. Methods that take conn and tx run inside the caller's transaction and leave commit and
 * disposal to it; OpenConnection supplies an opened connection for them. TreeSnapshot reads the
 * whole tree under lock so that a validated move can then be applied with UpdatePadre and
 * RestampProfId in the same transaction. LoadEditable returns values keyed by the same Editable
 * columns that UpdateHeader compares against in prior.
 */
using System.Data;
using System.Text;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Progetti;

/// <summary>
/// SQL di scrittura per i progetti: inserimento su PRG_PROGETTI, spostamento
/// nell'albero, ricalcolo di PROF_ID sui discendenti e update dell'header con
/// optimistic lock.
/// </summary>
public class ProgettiWriteRepository
{
    private readonly IDbConnectionFactory _db;
    public ProgettiWriteRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// Crea una riga PRG_PROGETTI con ID_PROGETTO = NextId (counter
    /// PRGN_ID_PROGETTO) e restituisce l'id creato. PROGETTO_TIPO='N' sempre.
    /// </summary>
    public virtual int CreateProgetto(IDbConnection conn, IDbTransaction? tx,
                                      int? idProgettoPadre, ProgettoHeaderForm f)
    {
        // The id comes from the PRGN_ID_PROGETTO counter, read on the same connection and
        // transaction as the insert.
        var id = Sequences.NextId(conn, tx, "PRGN_ID_PROGETTO");
        // Only the listed form fields are stored. Code, end date, notes and planned dates start as
        // NULL, and PROF_ID starts at 0. IdConto and IdArticolo values of zero or less become
        // NULL: for example, IdConto 0 stores NULL and 15 stores 15.
        conn.Execute(@"
            INSERT INTO PRG_PROGETTI
              (ID_PROGETTO, ID_PROGETTO_PADRE, ID_TIPO_PROGETTO, ID_RESPONSABILE, ID_CONTO,
               ID_ARTICOLO, COD_PROGETTO, DESCR_PROGETTO, DATA_INIZIO, DATA_FINE, ID_CARTELLA_DOC,
               NOTE, PROGETTO_TIPO, ID_TIPO_PRIORITA, DATA_FINE_PREV, DATA_INIZIO_PREV,
               CARTELLA_ESTERNA, PROF_ID, NOTE_TXT)
            VALUES
              (@id, @idPadre, @idTipo, @idResp, @idConto,
               @idArticolo, NULL, @descr, @dataInizio, NULL, NULL,
               NULL, 'N', @idPrio, NULL, NULL,
               NULL, 0, NULL)",
            new
            {
                id,
                idPadre = idProgettoPadre,
                idTipo = f.IdTipoProgetto,
                idResp = f.IdResponsabile,
                idConto = (f.IdConto.HasValue && f.IdConto > 0) ? f.IdConto : null,
                idArticolo = (f.IdArticolo.HasValue && f.IdArticolo > 0) ? f.IdArticolo : null,
                descr = f.Descr,
                dataInizio = f.DataInizio,
                idPrio = f.IdTipoPriorita,
            },
            tx);
        return id;
    }

    /// <summary>
    /// The returned connection is already open and belongs to the caller, who must dispose it.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Snapshot dell'albero <c>(id, idPadre, idResp)</c> dell'intera tabella,
    /// letta con UPDLOCK/HOLDLOCK, per la validazione del move server-side.
    /// </summary>
    public virtual List<ProgettiTreeMovePolicy.Node> TreeSnapshot(IDbConnection conn, IDbTransaction? tx)
    {
        // UPDLOCK with HOLDLOCK keeps the read rows and range locked until the surrounding
        // transaction ends, so the tree cannot change between validation and the move. A missing
        // ID_PROGETTO falls back to 0, while parent and responsible stay nullable.
        return conn.Query(@"
            SELECT ID_PROGETTO, ID_PROGETTO_PADRE, ID_RESPONSABILE
            FROM PRG_PROGETTI WITH (UPDLOCK, HOLDLOCK)", transaction: tx)
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(r => new ProgettiTreeMovePolicy.Node(
                Cols.IntOr(r, "ID_PROGETTO", 0),
                Cols.Integer(r, "ID_PROGETTO_PADRE"),
                Cols.Integer(r, "ID_RESPONSABILE")))
            .ToList();
    }

    /// <summary>Rimappa ID_PROGETTO_PADRE; <c>idPadre</c> null = radice.</summary>
    public virtual int UpdatePadre(IDbConnection conn, IDbTransaction? tx, int idProgetto, int? idPadre)
    {
        // A null idPadre is sent as -1, and NULLIF turns it back into NULL, making the node a
        // root. A passed id of -1 would also become NULL. The result is the number of affected
        // rows, which is 0 when idProgetto does not exist.
        return conn.Execute(@"
            UPDATE PRG_PROGETTI SET ID_PROGETTO_PADRE = NULLIF(@idPadre, -1)
            WHERE ID_PROGETTO = @idProgetto",
            new { idProgetto, idPadre = idPadre ?? -1 }, tx);
    }

    /// <summary>
    /// Imposta PROF_ID sul nodo e su tutta la sua discendenza (CTE ricorsiva).
    /// </summary>
    public virtual void RestampProfId(IDbConnection conn, IDbTransaction? tx, int idProgetto, int profId)
    {
        // The CTE starts from the node itself and adds children level by level through
        // ID_PROGETTO_PADRE, so the node and every descendant receive the same PROF_ID. The SQL
        // Server default recursion limit of 100 levels applies.
        conn.Execute(@"
            WITH Albero AS (
                SELECT ID_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = @idProgetto
                UNION ALL
                SELECT P.ID_PROGETTO FROM PRG_PROGETTI P
                  INNER JOIN Albero A ON P.ID_PROGETTO_PADRE = A.ID_PROGETTO
            )
            UPDATE P SET PROF_ID = @profId
            FROM PRG_PROGETTI P INNER JOIN Albero A ON A.ID_PROGETTO = P.ID_PROGETTO",
            new { idProgetto, profId }, tx);
    }

    /// <summary>Colonne editabili correnti dell'header - alimentano l'optimistic lock, no transazione (read-only).</summary>
    public virtual IDictionary<string, object?>? LoadEditable(int id)
    {
        // The connection is not opened here; Dapper opens and closes a closed connection around
        // the query.
        using var conn = _db.Create();
        // The column list comes from ProgettoSnapshot.Editable, and the result is null when no row
        // has that id.
        var rows = conn.Query("SELECT " + string.Join(", ", ProgettoSnapshot.Editable)
                              + " FROM PRG_PROGETTI WHERE ID_PROGETTO = @id", new { id });
        var first = rows.FirstOrDefault();
        return first is null ? null : ((IDictionary<string, object>)first).AsDict();
    }

    public virtual ProgettoTipoFlags? TipoFlags(int idTipoProgetto)
    {
        using var conn = _db.Create();
        // A null result means the project type does not exist; otherwise each flag is read with
        // Cols.IsY.
        var tipo = conn.Query("SELECT CLIENTE, ARTICOLO, VIS_FASI FROM PRG_TIPI_PROGETTO WHERE ID_TIPO_PROGETTO = @id",
            new { id = idTipoProgetto }).FirstOrDefault();
        if (tipo is null) return null;
        var d = ((IDictionary<string, object>)tipo).AsDict();
        return new ProgettoTipoFlags(Cols.IsY(d, "CLIENTE"), Cols.IsY(d, "ARTICOLO"), Cols.IsY(d, "VIS_FASI"));
    }

    /// <summary>
    /// Se il progetto ha fasi con tipo fase ancora aperte (DATA_FINE nulla).
    /// </summary>
    public virtual bool HasOpenFasi(int idProgetto)
    {
        using var conn = _db.Create();
        // Only phases that have a type and no DATA_FINE count; EXISTS yields 1 or 0.
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM PRG_FASI
                                     WHERE ID_PROGETTO = @idProgetto
                                       AND ID_TIPO_FASE IS NOT NULL AND DATA_FINE IS NULL)
                   THEN 1 ELSE 0 END", new { idProgetto }) == 1;
    }

    /// <summary>
    /// UPDATE header con optimistic lock inline nel WHERE - restituisce le
    /// righe effettivamente modificate; 0 = qualche colonna del record e'
    /// cambiata rispetto ai valori <c>prior</c>.
    /// </summary>
    public virtual int UpdateHeader(IDbConnection conn, IDbTransaction? tx, int id,
                                    ProgettoHeaderForm f, string? noteHtml, string? noteTxt,
                                    IDictionary<string, object?> prior)
    {
        var sql = new StringBuilder("UPDATE PRG_PROGETTI SET ");
        // Every Editable column is bound to the parameter named in SetParams, and a column missing
        // from SetParams throws KeyNotFoundException here. NOTE_TXT is set separately and takes no
        // part in the concurrency check.
        sql.Append(string.Join(", ", ProgettoSnapshot.Editable.Select(c => c + " = @" + SetParams[c])));
        sql.Append(", NOTE_TXT = @noteTxt");
        sql.Append(" WHERE ID_PROGETTO = @id");

        // Ids of zero or less are stored as NULL, as in CreateProgetto, and the ProgettoTipo bool
        // becomes 'Y' or 'N'.
        var p = new DynamicParameters();
        p.Add("id", id);
        p.Add("cod", f.Cod);
        p.Add("descr", f.Descr);
        p.Add("idTipoProgetto", f.IdTipoProgetto);
        p.Add("idTipoPriorita", f.IdTipoPriorita);
        p.Add("idResponsabile", f.IdResponsabile);
        p.Add("idConto", f.IdConto.HasValue && f.IdConto > 0 ? f.IdConto : null);
        p.Add("idArticolo", f.IdArticolo.HasValue && f.IdArticolo > 0 ? f.IdArticolo : null);
        p.Add("dataInizioPrev", f.DataInizioPrev);
        p.Add("dataFinePrev", f.DataFinePrev);
        p.Add("dataInizio", f.DataInizio);
        p.Add("dataFine", f.DataFine);
        p.Add("cartellaEsterna", f.CartellaEsterna);
        p.Add("idCartellaDoc", f.IdCartellaDoc.HasValue && f.IdCartellaDoc > 0 ? f.IdCartellaDoc : null);
        p.Add("progettoTipo", f.ProgettoTipo ? "Y" : "N");
        p.Add("noteHtml", noteHtml);
        p.Add("noteTxt", noteTxt);

        // Each Editable column is compared with its prior value through positional parameters p0,
        // p1, and so on. A null or missing prior value requires IS NULL. Strings use binary
        // collation, so a case change counts as a change: a prior value of "Alfa" against a stored
        // "alfa" matches 0 rows.
        var i = 0;
        foreach (var c in ProgettoSnapshot.Editable)
        {
            var pn = "p" + i++;
            var v = prior.TryGetValue(c, out var x) ? x : null;
            if (v is null) sql.Append($" AND ({c} IS NULL)");
            else if (v is string) { sql.Append($" AND ({c} = @{pn} COLLATE Latin1_General_BIN2)"); p.Add(pn, v); }
            else { sql.Append($" AND ({c} = @{pn})"); p.Add(pn, v); }
        }
        // A result of 0 means the row is missing or some compared column differs from prior.
        return conn.Execute(sql.ToString(), p, tx);
    }

    /// <summary>
    /// Keys use ordinal comparison, so they must match the Editable column names exactly, including
    /// case.
    /// </summary>
    private static readonly Dictionary<string, string> SetParams = new(StringComparer.Ordinal)
    {
        ["COD_PROGETTO"] = "cod",
        ["DESCR_PROGETTO"] = "descr",
        ["ID_TIPO_PROGETTO"] = "idTipoProgetto",
        ["ID_TIPO_PRIORITA"] = "idTipoPriorita",
        ["ID_RESPONSABILE"] = "idResponsabile",
        ["ID_CONTO"] = "idConto",
        ["ID_ARTICOLO"] = "idArticolo",
        ["DATA_INIZIO_PREV"] = "dataInizioPrev",
        ["DATA_FINE_PREV"] = "dataFinePrev",
        ["DATA_INIZIO"] = "dataInizio",
        ["DATA_FINE"] = "dataFine",
        ["CARTELLA_ESTERNA"] = "cartellaEsterna",
        ["ID_CARTELLA_DOC"] = "idCartellaDoc",
        ["PROGETTO_TIPO"] = "progettoTipo",
        ["NOTE_HTML"] = "noteHtml",
    };
}
