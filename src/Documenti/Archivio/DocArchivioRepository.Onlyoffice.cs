using System.Linq;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Save an OnlyOffice callback payload into the file row: re-compress when the row is
    /// stored compressed, then update its bytes and size. Returns the number of rows updated,
    /// 0 when the file row does not exist.
    /// </summary>
    public int SaveOnlyOfficeFile(int fileId, string extension, byte[] rawContent)
    {
        using var conn = _db.Create();

        // No transaction is used here: the metadata read and the update run as separate
        // statements.
        var meta = conn.QueryFirstOrDefault<OnlyOfficeMetaRow>(OnlyOfficeFileMetaSql,
            new { idFile = fileId });
        if (meta == null) return 0;

        // The existing row's storage format is kept. Uncompressed rows receive the raw bytes, and
        // any value other than Y or y is treated as uncompressed.
        var compressed = meta.IsCompressed?.Trim() is "Y" or "y";
        var ext = (extension ?? "").TrimStart('.');
        var stored = compressed ? DocZip.Zip(rawContent, fileId, ext.Length > 0 ? "." + ext : "") : rawContent;

        // FILE_SIZE always records the uncompressed length, even when the stored blob is zipped.
        return conn.Execute(
            "UPDATE DOC_FILES SET DOCUMENT = @doc, FILE_SIZE = @size WHERE ID_DOC_FILE = @idFile",
            new { doc = stored, size = rawContent.Length, idFile = fileId });
    }

    /// <summary>
    /// Save an OnlyOffice-edited main file back onto a revision, but only if that revision is
    /// still checked out exclusively by this user from a web editor — ID_UTENTE_ESTR=userId AND
    /// (COMPUTER_NAME='web' for the inline session, or ID_UTENTE_ESTR IS NULL AND
    /// ID_UTENTE_ULT_MOD=userId AND COMPUTER_NAME='web-saving' during the metadata-save flash —
    /// see SaveCheckedOutMetadata). The DOC_FILES update must affect exactly one row (decided in
    /// the DB, not by an advisory preflight a concurrent undo could slip past) — otherwise roll
    /// back and return 0.
    /// </summary>
    public int SaveCheckedOutOnlyOfficeFile(int idRevisione, int fileId, string extension, byte[] rawContent, int userId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var meta = conn.QueryFirstOrDefault<OnlyOfficeMetaRow>(OnlyOfficeFileMetaSql,
            new { idFile = fileId }, tx);
        if (meta == null) { tx.Rollback(); return 0; }

        var compressed = meta.IsCompressed?.Trim() is "Y" or "y";
        var ext = (extension ?? "").TrimStart('.');
        var stored = compressed
            ? DocZip.Zip(rawContent, fileId, ext.Length > 0 ? "." + ext : "")
            : rawContent;

        // The ownership check is part of the UPDATE itself, so a checkout undone after the
        // metadata read makes the update affect 0 rows instead of saving anyway.
        var rows = conn.Execute(@"
            UPDATE DF SET DOCUMENT=@doc, FILE_SIZE=@size
            FROM DOC_FILES DF
            WHERE DF.ID_DOC_FILE=@fileId
              AND EXISTS (
                SELECT 1 FROM DOC_REVISIONI DR
                WHERE DR.ID_REVISIONE=@idRevisione AND DR.ID_DOC_FILE=DF.ID_DOC_FILE
                  AND (
                    (DR.ID_UTENTE_ESTR=@userId AND DR.COMPUTER_NAME='web')
                    OR
                    (DR.ID_UTENTE_ESTR IS NULL AND DR.ID_UTENTE_ULT_MOD=@userId
                     AND DR.COMPUTER_NAME='web-saving')
                  )
              )",
            new { doc = stored, size = rawContent.Length, idRevisione, fileId, userId }, tx);
        // Any count other than 1, such as a file that is no longer the revision's main file or a
        // lost lease, leaves nothing written.
        if (rows != 1) { tx.Rollback(); return 0; }

        // A 'web-saving' marker is consumed by this save and reset to NULL, while a 'web' session
        // keeps its checkout. This update's row count is not checked.
        conn.Execute(@"
            UPDATE DOC_REVISIONI
               SET ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE(),
                   COMPUTER_NAME=CASE WHEN COMPUTER_NAME='web-saving' THEN NULL ELSE COMPUTER_NAME END
             WHERE ID_REVISIONE=@idRevisione AND ID_DOC_FILE=@fileId
               AND (
                 (ID_UTENTE_ESTR=@userId AND COMPUTER_NAME='web')
                 OR
                 (ID_UTENTE_ESTR IS NULL AND ID_UTENTE_ULT_MOD=@userId AND COMPUTER_NAME='web-saving')
               )",
            new { idRevisione, fileId, userId }, tx);
        tx.Commit();
        return 1;
    }
}
