using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cdata;

/// <summary>Riga dell'elenco delle revisioni (intestazione del CData storici).</summary>
public sealed record CdataRevisionHeader(int Id, DateTime? DataRevisione, string? Utente);

/// <summary>Stato + elenco delle revisioni: stesso shape anche quando lo storico è spento
/// (lista vuota, non errore).</summary>
public sealed record CdataHistoryResponse(bool Enabled, IReadOnlyList<CdataRevisionHeader> Revisions);

/// <summary>Storico dei dati personalizzati (CData): un'intestazione CDATA_HIST_LIST per
/// revisione e la copia del valore corrente (esclusi i modelli) per ogni tabella valori.</summary>
public partial class CdataHistoryRepository
{
    /// <summary>
    /// Revision ids come from this sequence, so they increase over time and ListRevisions can order
    /// by id.
    /// </summary>
    public const string Seq = "TABN_ID_COMMON_CD_HIST_LIST";

    /// <summary>
    /// CopyLiveValues and DeleteRevision both walk this table. A type listed here is copied and
    /// deleted alike. A type left out is neither copied nor deleted.
    /// </summary>
    private static readonly (CdataType Type, string HistTable)[] HistTables = new (CdataType, string)[]
    {
        (CdataType.Integer, "CDATA_HIST_INTEGER_VALUES"),
        (CdataType.Float, "CDATA_HIST_FLOAT_VALUES"),
        (CdataType.Boolean, "CDATA_HIST_BOOLEAN_VALUES"),
        (CdataType.Combo, "CDATA_HIST_COMBO_VALUES"),
        (CdataType.Text, "CDATA_HIST_TEXT_VALUES"),
        (CdataType.Memo, "CDATA_HIST_MEMO_VALUES"),
        (CdataType.Date, "CDATA_HIST_DATE_VALUES"),
        (CdataType.Module, "CDATA_HIST_MODULE_VALUES"),
    };

    private readonly IDbConnectionFactory _db;
    public CdataHistoryRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>Storico CData acceso per l'app sul proprio DB (CDATA_REVISIONI_OPTIONS,
    /// riga per KORD_APP): una CDATA_HIST_LIST per ogni salvataggio si fa solo se il
    /// flag CDATA_HIST è acceso.</summary>
    public virtual bool IsEnabled(int kordApp)
    {
        using var conn = _db.Create();
        return ReadEnabled(conn, null, kordApp);
    }

    /// <summary>Stesso controllo sulla connessione e transazione del chiamante.</summary>
    public virtual bool IsEnabled(int kordApp, IDbConnection conn, IDbTransaction tx) => ReadEnabled(conn, tx, kordApp);

    /// <summary>
    /// With no row for the app, the flag is null and history counts as off.
    /// </summary>
    private static bool ReadEnabled(IDbConnection conn, IDbTransaction? tx, int kordApp)
    {
        var flag = conn.ExecuteScalar<string>(
            "SELECT CDATA_HIST FROM CDATA_REVISIONI_OPTIONS WHERE KORD_APP = @kordApp",
            new { kordApp }, tx);
        // The flag is trimmed and compared ignoring case, so " y" turns history on. Any other
        // value leaves it off.
        return string.Equals(flag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Apre una revisione (intestazione): restituisce il nuovo id.</summary>
    public virtual int InsertHeader(int kordApp, int recordId, int userId, IDbConnection conn, IDbTransaction tx)
        => NewRevision(kordApp, recordId, userId, conn, tx);

    /// <summary>The same header insert for callers without a repository instance.</summary>
    public static int NewRevision(int kordApp, int recordId, int userId, IDbConnection conn, IDbTransaction? tx)
    {
        // The id is drawn inside the caller's transaction, together with the save.
        var id = Common.Sequences.NextId(conn, tx, Seq);
        // DATA_REVISIONE takes the application server's local clock, not the database time.
        conn.Execute(
            "INSERT INTO CDATA_HIST_LIST (ID_CDATA_HIST_LIST, KORD_APP, ID_MODULE_REC_ID, DATA_REVISIONE, ID_UTENTE, ISMODELLO) " +
            "VALUES (@id, @kordApp, @recordId, @now, @userId, 'N')",
            new { id, kordApp, recordId, now = DateTime.Now, userId }, tx);
        return id;
    }

    /// <summary>Copia il valore corrente di ogni CData del record (esclusi i modelli)
    /// nella tabella storica della sua tipologia, nella stessa tx del salvataggio.</summary>
    public virtual void CopyLiveValues(int recordId, int histListId, IDbConnection conn, IDbTransaction tx)
    {
        foreach (var (type, histTable) in HistTables)
        {
            var live = type.ValueTable();
            // Only identifiers from HistTables and ValueTable() are interpolated; ids travel as
            // parameters. A null ISMODELLO counts as not a template.
            conn.Execute(
                $"INSERT INTO {histTable} (ID_CDATA_HIST_LIST, ID_CDATA_FLD, DATA) " +
                $"SELECT @histListId, ID_CDATA_FLD, VALUE FROM {live} " +
                "WHERE ID_MODULE_REC_ID = @recordId AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y')",
                new { histListId, recordId }, tx);
        }
    }

    /// <summary>Elenco delle revisioni della riga (CDATA_HIST_LIST), più recenti prima,
    /// con l'utente di revisione risolto in descrizione.</summary>
    public virtual IReadOnlyList<CdataRevisionHeader> ListRevisions(int kordApp, int recordId)
    {
        using var conn = _db.Create();
        // LEFT JOIN keeps revisions whose user no longer exists, with Utente null.
        const string sql =
            "SELECT h.ID_CDATA_HIST_LIST, h.DATA_REVISIONE, u.DESCR_UTENTE " +
            "FROM CDATA_HIST_LIST h LEFT JOIN NGT_UTENTI u ON u.ID_UTENTE = h.ID_UTENTE " +
            "WHERE h.KORD_APP = @kordApp AND h.ID_MODULE_REC_ID = @recordId " +
            "ORDER BY h.ID_CDATA_HIST_LIST DESC";
        var rows = conn.Query(sql, new { kordApp, recordId });
        return rows.Select(r =>
        {
            var d = ((IDictionary<string, object>)r).AsDict();
            // A DATA_REVISIONE that is not a DateTime becomes null rather than failing.
            return new CdataRevisionHeader(
                Cols.IntOr(d, "ID_CDATA_HIST_LIST", 0),
                d.TryGetValue("DATA_REVISIONE", out var dr) && dr is DateTime dt ? dt : null,
                Cols.Str(d, "DESCR_UTENTE"));
        }).ToList();
    }

    /// <summary>Elimina la revisione: le righe per-tipo poi l'intestazione.</summary>
    public virtual void DeleteRevision(int kordApp, int recordId, int histId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The check is scoped to app and record, so an id from another record gives NotFound
        // instead of being deleted.
        var exists = conn.ExecuteScalar<int?>(
            "SELECT 1 FROM CDATA_HIST_LIST WHERE ID_CDATA_HIST_LIST = @histId AND KORD_APP = @kordApp AND ID_MODULE_REC_ID = @recordId",
            new { histId, kordApp, recordId }, tx);
        if (exists == null)
        {
            tx.Rollback();
            throw ApiException.NotFound($"Revisione {histId} inesistente");
        }
        // Per-type rows go before the header, so no value row is left pointing at a missing
        // header.
        foreach (var (_, histTable) in HistTables)
            conn.Execute($"DELETE FROM {histTable} WHERE ID_CDATA_HIST_LIST = @histId", new { histId }, tx);
        // Deleting by id alone is enough, since the check above ran in this transaction.
        conn.Execute("DELETE FROM CDATA_HIST_LIST WHERE ID_CDATA_HIST_LIST = @histId", new { histId }, tx);
        tx.Commit();
    }
}
