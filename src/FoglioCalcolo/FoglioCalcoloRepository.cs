/*
 * Stores one spreadsheet per module code and item id in DOC_SPREADSHEETS, with the workbook bytes
 * held in a linked DOC_FILES row, and reads, writes and deletes them through Dapper. Writes are
 * zipped with DocZip and flagged as compressed, while reads unzip only when that flag is set. Save
 * and Delete each run in their own transaction. FoglioCalcoloWriteService adds a non-empty check
 * before delegating to Save.
 */
using System.Data;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;
using Dapper;

namespace Syrilio.FoglioCalcolo;

/// <summary>FoglioCalcoloRepository.</summary>
public class FoglioCalcoloRepository
{
    private readonly IDbConnectionFactory _db;
    public FoglioCalcoloRepository(IDbConnectionFactory db) { _db = db; }

    public FoglioInfo Info(FoglioCalcoloModuleConfig m, int itemId)
    {
        using var conn = _db.Create();
        // The left join keeps the row when the last modifier is not found, yielding a null
        // ModificatoDa instead of no result.
        var row = conn.Query(@"
            SELECT s.DATA_ULTIMA_MOD, mu.DESCR_UTENTE AS MODIFICATO_DA
            FROM DOC_SPREADSHEETS s
            LEFT JOIN NGT_UTENTI mu ON mu.ID_UTENTE = s.ID_UTENTE_ULT_MOD
            WHERE s.KORD_APP = @kord AND s.ID_ITEM = @item",
            new { kord = m.KordApp, item = itemId }).FirstOrDefault();
        // No row means no spreadsheet: Exists is false and both audit fields are null.
        if (row == null) return new FoglioInfo(false, null, null);
        var dict = (IDictionary<string, object>)row;
        return new FoglioInfo(true,
            dict.TryGetValue("MODIFICATO_DA", out var u) ? u?.ToString() : null,
            IsoDateTime.FromDbValue(dict.TryGetValue("DATA_ULTIMA_MOD", out var d) ? d : null));
    }

    public virtual byte[]? LoadXlsx(FoglioCalcoloModuleConfig m, int itemId)
    {
        using var conn = _db.Create();
        var row = conn.Query(@"
            SELECT df.DOCUMENT, df.IS_COMPRESSED
            FROM DOC_SPREADSHEETS s JOIN DOC_FILES df ON df.ID_DOC_FILE = s.ID_DOC_FILE
            WHERE s.KORD_APP = @kord AND s.ID_ITEM = @item",
            new { kord = m.KordApp, item = itemId }).FirstOrDefault();
        if (row == null) return null;
        var dict = (IDictionary<string, object>)row;
        // A null or non-binary DOCUMENT is treated the same as a missing spreadsheet.
        if (dict["DOCUMENT"] is not byte[] raw) return null;
        // Only Y or y after trimming counts as compressed; null, empty or any other value returns
        // the stored bytes unchanged.
        var compressed = (dict.TryGetValue("IS_COMPRESSED", out var c) ? c?.ToString()?.Trim() : null) is "Y" or "y";
        return compressed ? DocZip.Unzip(raw) : raw;
    }

    private const string BlobSeq = "DOCN_ID_FILE";

    public virtual void Save(FoglioCalcoloModuleConfig m, int itemId, byte[] xlsx, int userId)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        // An existing link keeps its DOC_FILES id and is overwritten in place; FILE_SIZE records
        // the zipped length, not the original workbook size.
        var existingId = conn.ExecuteScalar<int?>(
            "SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@item",
            new { kord = m.KordApp, item = itemId }, tx);
        if (existingId.HasValue)
        {
            int blobId = existingId.Value;
            var zip = DocZip.Zip(xlsx, blobId, ".xlsx");
            conn.Execute(
                "UPDATE DOC_FILES SET DOCUMENT=@zip, FILE_SIZE=DATALENGTH(@zip), IS_COMPRESSED='Y' WHERE ID_DOC_FILE=@docId",
                new { zip, docId = blobId }, tx);
            conn.Execute(
                "UPDATE DOC_SPREADSHEETS SET ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE() WHERE KORD_APP=@kord AND ID_ITEM=@item",
                new { userId, kord = m.KordApp, item = itemId }, tx);
        }
        else
        {
            // A new file id is drawn from the sequence inside the same transaction before zipping,
            // because DocZip.Zip takes that id.
            int newId = Sequences.NextId(conn, tx, BlobSeq);
            var zip = DocZip.Zip(xlsx, newId, ".xlsx");
            conn.Execute(
                "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@id, @zip, NEWID(), DATALENGTH(@zip), 'Y')",
                new { id = newId, zip }, tx);
            conn.Execute(
                @"
                INSERT INTO DOC_SPREADSHEETS
                  (KORD_APP, ID_ITEM, ID_DOC_FILE, ID_CREATORE, DATA_CREAZIONE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
                VALUES
                  (@kord, @item, @docId, @userId, GETDATE(), @userId, GETDATE())",
                new { kord = m.KordApp, item = itemId, docId = newId, userId }, tx);
        }
        // Committing only after both writes keeps DOC_FILES and DOC_SPREADSHEETS consistent; if a
        // statement throws, the disposed transaction rolls back.
        tx.Commit();
    }

    public virtual void Delete(FoglioCalcoloModuleConfig m, int itemId)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();
        // The file id is read before the link row is deleted, since the link would be gone
        // afterwards; an absent spreadsheet deletes nothing and still commits.
        var fileId = conn.ExecuteScalar<int?>(
            "SELECT ID_DOC_FILE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@item",
            new { kord = m.KordApp, item = itemId }, tx);
        conn.Execute("DELETE FROM DOC_SPREADSHEETS WHERE KORD_APP=@kord AND ID_ITEM=@item",
            new { kord = m.KordApp, item = itemId }, tx);
        if (fileId.HasValue)
            conn.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE=@id", new { id = fileId.Value }, tx);
        tx.Commit();
    }

    /// <summary>Copia spreadsheet tra record dello stesso modulo.</summary>
    public static void CopyItem(IDbConnection conn, IDbTransaction tx, int kordApp, int srcItemId, int dstItemId)
        => SpreadsheetCopy.CopyItem(conn, tx, kordApp, srcItemId, dstItemId, null);
}

/// <summary>FoglioCalcoloWriteService.</summary>
public sealed class FoglioCalcoloWriteService
{
    private readonly FoglioCalcoloRepository _repo;
    public FoglioCalcoloWriteService(FoglioCalcoloRepository repo) { _repo = repo; }

    public void Save(FoglioCalcoloModuleConfig m, int itemId, byte[] xlsx, int userId)
    {
        // Null or empty content is rejected before reaching the repository, so callers other than
        // the controller get the same validation.
        if (xlsx == null || xlsx.Length == 0) throw ApiException.Validation("file", "Foglio di calcolo mancante");
        _repo.Save(m, itemId, xlsx, userId);
    }

    public void Delete(FoglioCalcoloModuleConfig m, int itemId) => _repo.Delete(m, itemId);
}
