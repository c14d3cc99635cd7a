using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Evento.Domain;
using Syrilio.Riferimenti;

namespace Syrilio.Common;

public static class RecordDelete
{
    /// <summary>
    /// CDATA value tables across all data types — every one keys on ID_CDATA_FLD, so one
    /// join-and-delete clears a module's own data for any data type.
    /// </summary>
    public static readonly string[] CdataValueTables =
        Enum.GetValues<CdataType>().Select(t => t.ValueTable()).ToArray();

    /// <summary>The history value tables the same way, keyed on ID_CDATA_HIST_LIST.</summary>
    public static readonly string[] CdataHistValueTables =
        Enum.GetValues<CdataType>().Select(t => t.HistValueTable()).ToArray();

    /// <summary>Locks a header row for the rest of the transaction; false when the id is gone already.</summary>
    public static bool LockTestata(IDbConnection conn, IDbTransaction tx, string table, string idColumn, int id) =>
        conn.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM {table} WITH (UPDLOCK,HOLDLOCK) WHERE {idColumn}=@id", transaction: tx, param: new { id }) > 0;

    /// <summary>Throws a 400 naming the dependencies when the record is linked (same locked transaction).</summary>
    public static void ThrowIfLinked(IDbConnection conn, IDbTransaction tx, RecordLinkSpec spec, int id)
    {
        var reason = LinkBlockReason(conn, tx, spec, id);
        if (reason != null)
        {
            // Raises a 400 with the message from LinkBlockReason.
            throw ApiException.Validation("id", reason);
        }
    }

    /// <summary>The message that blocks the delete of a linked record, or null when it has no links.</summary>
    public static string? LinkBlockReason(IDbConnection conn, IDbTransaction tx, RecordLinkSpec spec, int id)
    {
        var links = ReadLinks(conn, tx, spec, id);
        if (!links.HasLinks)
        {
            return null;
        }

        // The hint is added only when some of the links are hidden.
        return DeleteBlockMessage.WithHiddenHint(
            "Questo record è collegato ad altri, non è possibile eliminarlo. Verifica le dipendenze nella tab Collegamenti.", links.HasHiddenLinks);
    }

    /// <summary>Whether the record has links, and whether any of them are hidden.</summary>
    public static RecordLinkState ReadLinks(IDbConnection conn, IDbTransaction tx, RecordLinkSpec spec, int id)
    {
        // The link query must return exactly one row of two flags; QuerySingle throws on zero or
        // several rows.
        var (has, hasHidden) = conn.QuerySingle<(bool, bool)>(RecordLinks.Sql(spec), transaction: tx, param: new { id });
        return new RecordLinkState(has, hasHidden);
    }

    /// <summary>
    /// Record sheets are deleted by the service wherever the source record is physically deleted,
    /// together with the DOC_FILES rows they came from.
    /// </summary>
    public static void DeleteSpreadsheets(IDbConnection conn, IDbTransaction tx, int kord, int id)
    {
        var p = new { id, kord };
        // The file ids are read first because the sheet rows that hold them are deleted next. Rows
        // with no file are skipped.
        var docIds = conn.Query<int>(
            "SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id AND ID_DOC_FILE>0",
            p, tx).ToList();
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@id", p, tx);
        // No file delete is run when no sheet had a file.
        if (docIds.Count > 0)
        {
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @sheets", new { sheets = docIds }, tx);
        }
    }

    /// <summary>
    /// External document links (DOC_EXTERNAL) are deleted by the service wherever the source
    /// record is physically deleted, so they are not left orphaned once the record is gone.
    /// </summary>
    public static void DeleteExternalDocs(IDbConnection conn, IDbTransaction tx, int kord, int id) =>
        conn.Execute("DELETE FROM DOC_EXTERNAL WHERE KORD_APP=@kord AND ID_ITEM=@id", new { id, kord }, tx);

    /// <summary>
    /// Todos (promemoria) of the record are deleted together with their resources. The id subquery
    /// keeps the todo columns out of the join entirely.
    /// </summary>
    public static void DeletePromemoria(IDbConnection conn, IDbTransaction tx, int kord, int id)
    {
        var p = new { id, kord };
        conn.Execute("DELETE FROM MEM_RESOURCES WHERE ID_PROMEMORIA IN\r\n              (SELECT ID_PROMEMORIA FROM DIS_PROMEMORIA WHERE KORD_APP = @kord AND ID_ITEM = @id)", p, tx);
        conn.Execute("DELETE FROM DIS_PROMEMORIA WHERE KORD_APP = @kord AND ID_ITEM = @id", p, tx);
    }

    /// <summary>
    /// CDATA data and history (CDATA_HIST_LIST + every value table) is deleted by the service wherever the
    /// source record is physically deleted. The header-level data (ISMODELLO='Y') is deliberately kept: it is
    /// module configuration, not record data.
    /// </summary>
    public static void DeleteCdata(IDbConnection conn, IDbTransaction tx, int kord, int id)
    {
        var p = new { id, kord };
        foreach (var t in CdataValueTables)
        {
            // Covers values of fields in any section of this module for this record. Header data
            // marked ISMODELLO='Y' is skipped.
            conn.Execute($"""
                DELETE FROM {t} WHERE ID_CDATA_FLD IN
                  (SELECT f.ID_CDATA_FLD FROM CDATA_FIELDS f
                   JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
                   WHERE s.KORD_APP = @kord)
                AND ID_MODULE_REC_ID = @id
                AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y')
                """, p, tx);
        }
        // History values go before CDATA_HIST_LIST, because they are found through those rows.
        foreach (var t in CdataHistValueTables)
        {
            conn.Execute($"""
                DELETE FROM {t} WHERE ID_CDATA_HIST_LIST IN
                  (SELECT ID_CDATA_HIST_LIST FROM CDATA_HIST_LIST
                   WHERE KORD_APP = @kord AND ID_MODULE_REC_ID = @id)
                """, p, tx);
        }
        conn.Execute("DELETE FROM CDATA_HIST_LIST WHERE KORD_APP = @kord AND ID_MODULE_REC_ID = @id", p, tx);
    }

    /// <summary>
    /// References recorded BY the deleted record, with their values and history. EVA_REFERENCES non ha FK
    /// verso il record di origine.
    /// </summary>
    public static void DeleteOwnReferences(IDbConnection conn, IDbTransaction tx, int kord, int id)
    {
        // ID_EVENTO is matched together with the reference type's module, so only this module's
        // own references are removed.
        var refIds = conn.Query<int>("""
            SELECT ER.ID_EVA_REFERENCES FROM EVA_REFERENCES ER
            JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
            WHERE ER.ID_EVENTO = @id AND ERT.MODULE_KORD_ID = @kord
            """, new { id, kord }, tx).ToList();
        // With no references there is nothing to clear, and no empty IN list is sent.
        if (refIds.Count == 0) return;

        foreach (var t in RefValueTables.All)
            conn.Execute($"DELETE FROM {t} WHERE ID_EVA_REFERENCES IN @refIds", new { refIds }, tx);
        // History values are deleted before REFCDATA_HIST_LIST, through which they are found. The
        // reference rows themselves go last.
        foreach (var t in RefValueTables.History)
            conn.Execute($"""
                DELETE FROM {t} WHERE ID_REFCDATA_HIST_LIST IN
                  (SELECT ID_REFCDATA_HIST_LIST FROM REFCDATA_HIST_LIST WHERE ID_EVA_REFERENCES IN @refIds)
                """, new { refIds }, tx);
        conn.Execute("DELETE FROM REFCDATA_HIST_LIST WHERE ID_EVA_REFERENCES IN @refIds", new { refIds }, tx);
        conn.Execute("DELETE FROM EVA_REFERENCES WHERE ID_EVA_REFERENCES IN @refIds", new { refIds }, tx);
    }
}
