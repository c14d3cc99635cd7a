/*
 * Deletes a project (module code 38) and what is tied to it, and tells whether other records still
 * link to it. HasCollegamenti and HasHiddenCollegamenti each run one scalar query over references
 * and CDATA module values. DeleteCascade removes child rows, attached files, reminders, CDATA
 * values and history, the PRG_PROGETTI row and finally the project's own references. All of this
 * runs on the caller's connection and transaction, which OpenConnection supplies.
 */
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using Syrilio.Riferimenti;

namespace Syrilio.Progetti;

/// DEL2316V parity. Progetti(38). Links to a progetto from CDATA are module values with CDATA_TYPE=14.
public partial class ProgettoDeleteRepository
{
    /// <summary>
    /// Module code of progetti; it scopes the shared document, reminder, CDATA and reference tables
    /// to this module.
    /// </summary>
    private const int Kord = 38;

    private readonly IDbConnectionFactory _db;
    private readonly RiferimentiWriteRepository _refs;

    public ProgettoDeleteRepository(
        IDbConnectionFactory db,
        RiferimentiWriteRepository? refs = null)
    {
        _db = db;
        // Without an injected writer, one is built over the same connection factory.
        _refs = refs ?? new RiferimentiWriteRepository(db);
    }

    /// <summary>
    /// Returned already open so the caller can begin the transaction DeleteCascade needs; the
    /// caller owns and disposes the connection.
    /// </summary>
    public virtual IDbConnection OpenConnection()
    {
        var conn = _db.Create();
        conn.Open();
        return conn;
    }

    public virtual bool HasCollegamenti(IDbConnection conn, int idProgetto)
    {
        // True when a non-model reference whose type has KORD_APP 38 points at the project through
        // ID_FOR_ALL, or when an active field of CDATA type 14 in an active section holds the
        // project id as a non-model module value. A null IS_MODELLO counts as 'N'.
        var sql = @"
            SELECT CASE WHEN EXISTS (
                     SELECT 1 FROM EVA_REFERENCES ER
                       JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                     WHERE ER.ID_FOR_ALL = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.KORD_APP = 38)
                   OR EXISTS (
                     SELECT 1 FROM CDATA_MODULE_VALUES CMV
                       JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                       JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                     WHERE CMV.VALUE = @id AND CF.CDATA_TYPE = 14
                       AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                   THEN 1 ELSE 0 END";
        return conn.ExecuteScalar<int>(sql, new { id = idProgetto }) == 1;
    }

    /// <summary>
    /// Same two EXISTS branches as HasCollegamenti, each narrowed by an extra condition from
    /// DeleteBlockMessage built on the aliases passed in, so only links that also meet that
    /// condition count.
    /// </summary>
    internal static readonly string HiddenCollegamentiSql =
        "\r\n            SELECT CASE WHEN EXISTS (\r\n                     SELECT 1 FROM EVA_REFERENCES ER\r\n                       JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES\r\n                     WHERE ER.ID_FOR_ALL = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.KORD_APP = 38\r\n                       AND " + DeleteBlockMessage.HiddenReferenceOwner("ER", "ERT") + ")\r\n                   OR EXISTS (\r\n                     SELECT 1 FROM CDATA_MODULE_VALUES CMV\r\n                       JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD\r\n                       JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC\r\n                     WHERE CMV.VALUE = @id AND CF.CDATA_TYPE = 14\r\n                       AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N'\r\n                       AND " + DeleteBlockMessage.HiddenCdataOwner("CMV", "CS") + ")\r\n                   THEN 1 ELSE 0 END";

    /// <summary>
    /// Every CDATA value table the cascade clears for fields of this module.
    /// </summary>
    private static readonly string[] CdataValueTables =
    {
        "CDATA_BOOLEAN_VALUES", "CDATA_COMBO_VALUES", "CDATA_DATE_VALUES", "CDATA_FLOAT_VALUES",
        "CDATA_INTEGER_VALUES", "CDATA_MEMO_VALUES", "CDATA_TEXT_VALUES", "CDATA_MODULE_VALUES",
    };

    /// <summary>
    /// History value tables; their rows are reached through CDATA_HIST_LIST, so they are cleared
    /// before that list.
    /// </summary>
    private static readonly string[] CdataHistTables =
    {
        "CDATA_HIST_BOOLEAN_VALUES", "CDATA_HIST_COMBO_VALUES", "CDATA_HIST_DATE_VALUES", "CDATA_HIST_FLOAT_VALUES",
        "CDATA_HIST_INTEGER_VALUES", "CDATA_HIST_MEMO_VALUES", "CDATA_HIST_MODULE_VALUES", "CDATA_HIST_TEXT_VALUES",
    };

    public virtual bool HasHiddenCollegamenti(IDbConnection conn, int idProgetto)
    {
        var sql = HiddenCollegamentiSql;
        return conn.ExecuteScalar<int>(sql, new { id = idProgetto }) == 1;
    }

    /// <summary>
    /// Nothing is committed here: every statement joins tx, so the caller decides whether the whole
    /// cascade is kept or rolled back.
    /// </summary>
    public virtual void DeleteCascade(IDbConnection conn, IDbTransaction tx, int idProgetto)
    {
        var p = new { id = idProgetto };

        // File ids are read before the spreadsheet rows are deleted, because those rows are the
        // only link to the files; ids of zero or less are skipped.
        var fileIds = conn.Query<int>(
            "SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP = @kord AND ID_ITEM = @id AND ID_DOC_FILE > 0",
            new { kord = Kord, id = idProgetto }, tx).ToList();
        conn.Execute(
            "DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP = @kord AND ID_ITEM = @id",
            new { kord = Kord, id = idProgetto }, tx);
        // Dapper expands the list into an IN (...) clause; an empty list skips the statement.
        if (fileIds.Count > 0)
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @ids", new { ids = fileIds }, tx);

        conn.Execute("DELETE FROM PRG_REQUISITI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_COSTI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_RICAVI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_ATTIVITA WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_DOCUMENTI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_RIESAMI WHERE ID_PROGETTO = @id", p, tx);

        // Files are deleted through the DOC_ALTRI_FILE subquery before those rows go, otherwise
        // their ids would be lost.
        conn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN (
                         SELECT ID_DOC_FILE FROM DOC_ALTRI_FILE
                         WHERE ID_ORIGINE = @kord AND ID_PROGETTO = @id AND ID_DOC_FILE > 0)",
            new { kord = Kord, id = idProgetto }, tx);
        conn.Execute("DELETE FROM DOC_ALTRI_FILE WHERE ID_ORIGINE = @kord AND ID_PROGETTO = @id",
            new { kord = Kord, id = idProgetto }, tx);
        conn.Execute("DELETE FROM DOC_EXTERNAL WHERE KORD_APP = @kord AND ID_ITEM = @id",
            new { kord = Kord, id = idProgetto }, tx);
        // Same order for reminders: resources are found through DIS_PROMEMORIA and deleted before
        // the reminders themselves.
        conn.Execute(@"DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA IN (
                         SELECT ID_PROMEMORIA FROM DIS_PROMEMORIA WHERE ID_ITEM = @id AND KORD_APP = @kord)",
            new { id = idProgetto, kord = Kord }, tx);
        conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE ID_ITEM = @id AND KORD_APP = @kord",
            new { id = idProgetto, kord = Kord }, tx);

        // Rows match by record id and by fields whose section belongs to module 38, so the same id
        // used by another module is untouched; rows flagged ISMODELLO 'Y' are kept.
        foreach (var table in CdataValueTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_MODULE_REC_ID = @id AND RTRIM(ISNULL(ISMODELLO,'N')) <> 'Y' AND ID_CDATA_FLD IN (
            SELECT f.ID_CDATA_FLD FROM CDATA_FIELDS f
              JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC WHERE s.KORD_APP = 38)", p, tx);

        foreach (var table in CdataHistTables)
            conn.Execute($@"DELETE FROM {table} WHERE ID_CDATA_HIST_LIST IN (
                              SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_LIST
                              WHERE KORD_APP = @kord AND ID_MODULE_REC_ID = @id
                                AND RTRIM(ISNULL(ISMODELLO,'N')) <> 'Y')",
                new { kord = Kord, id = idProgetto }, tx);

        // Runs after the history value tables because their subquery reads this list.
        conn.Execute(@"DELETE FROM CDATA_HIST_LIST
                       WHERE KORD_APP = @kord AND ID_MODULE_REC_ID = @id
                         AND RTRIM(ISNULL(ISMODELLO,'N')) <> 'Y'",
            new { kord = Kord, id = idProgetto }, tx);

        // PRG_PROGETTI is deleted last among the PRG tables, after the phases and interfaces
        // recorded under the same id.
        conn.Execute("DELETE FROM PRG_INTERF_FASI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_FASI WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_INTERFACCE WHERE ID_PROGETTO = @id", p, tx);
        conn.Execute("DELETE FROM PRG_PROGETTI WHERE ID_PROGETTO = @id", p, tx);

        // References owned by this project match on ID_EVENTO and MODULE_KORD_ID 38, unlike the
        // link check, which uses ID_FOR_ALL and KORD_APP; each is removed with its values across
        // all RefValueTables in the same transaction.
        var refIds = conn.Query<int>(@"
            SELECT ER.ID_EVA_REFERENCES FROM EVA_REFERENCES ER
              JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @id AND RTRIM(ISNULL(ER.IS_MODELLO,'N')) = 'N' AND ERT.MODULE_KORD_ID = @kord",
            new { id = idProgetto, kord = Kord }, tx).ToList();
        foreach (var rid in refIds)
            _refs.DeleteReference(rid, RefValueTables.All, conn, tx);
    }
}
