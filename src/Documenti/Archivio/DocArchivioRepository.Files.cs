using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>Replace a substituted file. First write on a revision creates the
    /// DOC_FILES row (allocating DOCUMENT TAGS) and points ID_DOC_TAGS at it; later
    /// writes update that row in place, so a revision only ever carries one TAGS
    /// file. Returns false when the revision row is not updated.</summary>
    public bool StoreSubstitutedFile(int idRevisione, byte[] bytes, string ext)
    {
        // Callers may pass the extension with or without the dot; the stored extension always
        // carries exactly one leading dot, so "pdf" and ".pdf" both become ".pdf".
        var extDot = ext.StartsWith('.') ? ext : "." + ext;
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Lock the revision row for the whole check-and-replace so two concurrent
        // saves cannot both take the create branch (SELECT NextId) and orphan a TAGS
        // file.
        var existing = conn.ExecuteScalar<int>(
            "SELECT ISNULL(ID_DOC_TAGS,0) FROM DOC_REVISIONI WITH (UPDLOCK, HOLDLOCK) WHERE ID_REVISIONE = @r",
            new { r = idRevisione }, tx);
        // Reuse the existing TAGS file id so the row is overwritten rather than duplicated; only
        // the first write draws a new id from DOCN_ID_FILE.
        var fileId = existing > 0 ? existing : Sequences.NextId(conn, tx, "DOCN_ID_FILE");
        // The file id is compressed into the stored blob, so the id has to be known before
        // zipping, which is why it is chosen first.
        var stored = DocZip.Zip(bytes, fileId, extDot);
        if (existing > 0)
            conn.Execute(
                "UPDATE DOC_FILES SET DOCUMENT = @blob, FILE_SIZE = @sz, IS_COMPRESSED = 'Y' WHERE ID_DOC_FILE = @f",
                new { blob = stored, sz = bytes.Length, f = fileId }, tx);
        else
            conn.Execute(
                "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@f, @blob, NEWID(), @sz, 'Y')",
                new { f = fileId, blob = stored, sz = bytes.Length }, tx);
        // The pointer is rewritten even on the update branch so the extension follows the latest
        // upload.
        var rows = conn.Execute(
            "UPDATE DOC_REVISIONI SET ID_DOC_TAGS = @f, ESTENSIONE_FILE_TAG = @ext WHERE ID_REVISIONE = @r",
            new { f = fileId, ext = extDot, r = idRevisione }, tx);
        // A missing revision rolls back the DOC_FILES insert as well, so no unreferenced file row
        // is left behind.
        if (rows != 1) { tx.Rollback(); return false; }
        tx.Commit();
        return true;
    }

    /// <summary>Hard-delete a revision's substituted (DOCUMENT TAGS) file, EOA-faithful:
    /// detach the pointer, then physically remove the DOC_FILES row once no revision
    /// still references it as main file, alternative, or TAGS.</summary>
    private static void DeleteSubstitutedFile(IDbConnection conn, IDbTransaction tx, int idRevisione)
    {
        // Read the pointer before clearing it; once nulled, the file id could no longer be found.
        var fileId = conn.ExecuteScalar<int>(
            "SELECT ISNULL(ID_DOC_TAGS,0) FROM DOC_REVISIONI WHERE ID_REVISIONE = @r",
            new { r = idRevisione }, tx);
        // Detach first so the NOT EXISTS check below no longer sees this revision as a reference
        // to the file.
        conn.Execute(
            "UPDATE DOC_REVISIONI SET ID_DOC_TAGS = NULL, ESTENSIONE_FILE_TAG = NULL WHERE ID_REVISIONE = @r",
            new { r = idRevisione }, tx);
        // Zero means the revision had no TAGS file, so there is nothing to delete. The row is kept
        // while any revision still uses the same id as a main, alternative or TAGS file.
        if (fileId > 0)
            conn.Execute(
                @"DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @f
                            AND NOT EXISTS (SELECT 1 FROM DOC_REVISIONI
                                            WHERE ID_DOC_FILE = @f OR ID_FILE_ALT = @f OR ID_DOC_TAGS = @f)",
                new { f = fileId }, tx);
    }

    /// <summary>On approval, start the conservation clock of the earlier approved revisions
    /// not yet in conservation (DataConserv): counted from now plus their type's conservation
    /// months. No-op when there is no such previous revision.</summary>
    private static void SetPreviousRevisionConserved(IDbConnection conn, IDbTransaction tx, int idRevisione)
    {
        // A null MESI_CONSERVAZIONE counts as zero months, so the date is set to now. Example: 24
        // months on an approval made in March 2025 gives March 2027. Revisions that already have a
        // date keep it.
        conn.Execute(@"
            UPDATE PREV
               SET DATA_CONSERVAZIONE = DATEADD(month, ISNULL(DTD.MESI_CONSERVAZIONE, 0), GETDATE())
            FROM DOC_REVISIONI PREV
              INNER JOIN DOC_REVISIONI CUR ON CUR.ID_REVISIONE = @idRevisione
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = PREV.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
            WHERE PREV.ID_DOCUMENTO = CUR.ID_DOCUMENTO
              AND PREV.NRO_REVISIONE < CUR.NRO_REVISIONE
              AND PREV.DATA_APPROVAZIONE IS NOT NULL
              AND PREV.DATA_CONSERVAZIONE IS NULL",
            new { idRevisione }, tx);
    }

    /// <summary>Make the latest earlier approved revision valid again by clearing its
    /// conservation date.</summary>
    private static void RestorePreviousRevisionValidity(IDbConnection conn, IDbTransaction tx, int idRevisione)
    {
        // Only the highest earlier approved revision number is cleared. Older ones keep their
        // conservation date, and if no earlier approved revision exists nothing changes.
        conn.Execute(@"
            UPDATE PREV SET DATA_CONSERVAZIONE = NULL
            FROM DOC_REVISIONI PREV
              INNER JOIN DOC_REVISIONI CUR ON CUR.ID_REVISIONE = @idRevisione
            WHERE PREV.ID_DOCUMENTO = CUR.ID_DOCUMENTO
              AND PREV.NRO_REVISIONE = (SELECT MAX(P2.NRO_REVISIONE) FROM DOC_REVISIONI P2
                                         WHERE P2.ID_DOCUMENTO = CUR.ID_DOCUMENTO
                                           AND P2.NRO_REVISIONE < CUR.NRO_REVISIONE
                                           AND P2.DATA_APPROVAZIONE IS NOT NULL)",
            new { idRevisione }, tx);
    }

    /// <summary>Store a replacement main file on an existing revision (recovery): swap the
    /// DOC_FILES bytes + extension, EOA-faithful. The revision number/metadata are untouched.</summary>
    public void ReplaceMainFile(int idRevisione, int fileId, byte[] rawBytes, string newExtWithDot)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // The blob is rebuilt with the new extension, so the ESTENSIONE_FILE update below must
        // carry the same value.
        var stored = DocZip.Zip(rawBytes, fileId, newExtWithDot);
        // Both updates share one transaction, so the bytes and the extension change together or
        // not at all.
        conn.Execute(
            "UPDATE DOC_FILES SET DOCUMENT = @zip, FILE_SIZE = @size, IS_COMPRESSED = 'Y' WHERE ID_DOC_FILE = @fileId",
            new { zip = stored, size = rawBytes.Length, fileId }, tx);
        conn.Execute(
            "UPDATE DOC_REVISIONI SET ESTENSIONE_FILE = @ext WHERE ID_REVISIONE = @idRevisione",
            new { ext = newExtWithDot, idRevisione }, tx);
        tx.Commit();
    }

    /// <summary>Author link of an alternative file: allocate a DOCN_ID_FILE, compress-store
    /// the bytes, and record ID/ESTENSIONE/UTENTE/DATA on the revision.</summary>
    private static void InsertPublicFile(IDbConnection conn, IDbTransaction tx,
        int idRevisione, int userId, byte[] content, string ext)
    {
        // An empty extension stays empty instead of becoming a lone ".".
        var extDot = string.IsNullOrEmpty(ext) ? "" : ext.StartsWith('.') ? ext : "." + ext;
        var newFileId = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
        var zip = DocZip.Zip(content, newFileId, extDot);
        conn.Execute(
            "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) " +
            "VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
            new { idFile = newFileId, zip, size = content.Length }, tx);
        // The old ID_FILE_ALT, if any, is overwritten here and its DOC_FILES row is not removed.
        conn.Execute(
            @"UPDATE DOC_REVISIONI SET ID_FILE_ALT = @newFile, ESTENSIONE_FILE_ALT = @extDot,
                          ID_UTENTE_FILE_ALT = @userId, DATA_INS_FILE_ALT = GETDATE()
                        WHERE ID_REVISIONE = @idRevisione",
            new { newFile = newFileId, extDot, userId, idRevisione }, tx);
    }
}
