/*
 * Manages the checkout lease on a document revision, which is held in
 * DOC_REVISIONI.ID_UTENTE_ESTR, DATA_ESTRAZIONE and COMPUTER_NAME. A checkout claims the lease
 * ('web' by default), a downgrade moves 'web' to 'web-dl', a check-in writes the file and clears
 * the lease, and an undo clears it without saving. Each changing method puts its ownership guard
 * in the UPDATE's WHERE clause and trusts only the affected-row count. A count other than one
 * rolls the transaction back, so a concurrent claim, downgrade or undo cannot be overwritten.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Reads the target with CheckoutTargetSql inside the transaction, then claims the lease and
    /// builds the download blob. The computerName default "web" marks the lease as a live web edit,
    /// which is the value that DowngradeCheckoutToDownload and saves guarded on 'web' look for.
    /// </summary>
    public DocCheckoutResult CheckoutRevisionForDownload(int idRevisione, int userId, bool isAdmin, string computerName = "web")
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // isAdmin is sent as 1 or 0 because the SQL compares the parameter as a number.
        var row = conn.QueryFirstOrDefault<CheckoutTargetRow>(CheckoutTargetSql,
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
        if (row == null)
        {
            tx.Rollback();
            return new DocCheckoutResult(DocCheckoutStatus.NotFoundOrForbidden, null);
        }
        // This early exit uses a plain read, which takes no lock, so the guarded UPDATE below is
        // what really decides the race.
        if (row.IdUtenteEstr != null)
        {
            tx.Rollback();
            return new DocCheckoutResult(DocCheckoutStatus.AlreadyCheckedOut, null);
        }

        // Claim guarded on IS NULL — never clobber another user's lease.
        var rows = conn.Execute(@"
            UPDATE DOC_REVISIONI
               SET ID_UTENTE_ESTR = @userId, DATA_ESTRAZIONE = GETDATE(), COMPUTER_NAME = @computerName
             WHERE ID_REVISIONE = @idRevisione AND ID_UTENTE_ESTR IS NULL",
            new { idRevisione, userId, computerName }, tx);
        // Zero rows means another session claimed the revision between the read and the update.
        if (rows != 1)
        {
            tx.Rollback();
            return new DocCheckoutResult(DocCheckoutStatus.AlreadyCheckedOut, null);
        }

        // The file is checked after the claim, so the rollback here also undoes the claim and
        // leaves no lease on a revision with no bytes.
        if (row.Document == null)
        {
            tx.Rollback();
            return new DocCheckoutResult(DocCheckoutStatus.InvalidFile, null);
        }
        // IS_COMPRESSED is trimmed and compared case-insensitively: " Y " counts as compressed,
        // while null or "N" serves the stored bytes as they are.
        var compressed = row.IsCompressed?.Trim() is "Y" or "y";
        var bytes = compressed ? DocZip.Unzip(row.Document) : row.Document;
        // Example: ".docx " becomes "docx", and null becomes an empty extension.
        var ext = (row.Estensione ?? "").Trim().TrimStart('.');
        // The name falls back from the description to the code, and then to "documento" when both
        // are blank or whitespace.
        var fileName = EnsureExtension(SafeFileName(
            !string.IsNullOrWhiteSpace(row.DescrDocumento) ? row.DescrDocumento
            : !string.IsNullOrWhiteSpace(row.CodDocumento) ? row.CodDocumento : "documento", "documento"), ext);

        // Commit comes only after decompression and naming, so an exception from Unzip leaves the
        // claim uncommitted.
        tx.Commit();
        return new DocCheckoutResult(DocCheckoutStatus.Success, new DocFileBlob(bytes, fileName));
    }

    /// <summary>
    /// Downgrade a live web edit checkout (COMPUTER_NAME='web') to plain download (COMPUTER_NAME='web-dl')
    /// in a single DB transaction, and return the on-disk file bytes so the caller can still serve the download.
    /// From then on, saves guarded on COMPUTER_NAME='web' no longer match the revision.
    /// </summary>
    public DocCheckoutResult DowngradeCheckoutToDownload(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Allows two cases. The first is an unapproved revision with no verifications, where the
        // user has R, V, REV or M on the folder. The second is the latest revision of a document
        // that is approved, not yet in conservation and of a MODIFICABILE='Y' type, where the user
        // has R or M. Admin skips only the permission check. The row must also be leased to this
        // user with COMPUTER_NAME='web'.
        var row = conn.QueryFirstOrDefault<CheckoutTargetRow>(@"
        SELECT DR.ID_DOC_FILE AS IdFile, DR.ESTENSIONE_FILE AS Estensione,
               DD.COD_DOCUMENTO AS CodDocumento, DD.DESCR_DOCUMENTO AS DescrDocumento,
               DR.ID_UTENTE_ESTR AS IdUtenteEstr, DR.COMPUTER_NAME AS ComputerName,
               DF.DOCUMENT AS Document, DF.IS_COMPRESSED AS IsCompressed
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DR.ID_DOC_FILE
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (
            (DR.DATA_CREAZIONE IS NOT NULL AND DR.DATA_APPROVAZIONE IS NULL
             AND NOT EXISTS (SELECT 1 FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE = DR.ID_REVISIONE)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId
                 AND (DP.R = 'Y' OR DP.V = 'Y' OR DP.REV = 'Y' OR DP.M = 'Y'))))
            OR
            (DR.DATA_APPROVAZIONE IS NOT NULL AND DR.DATA_CONSERVAZIONE IS NULL
             AND DTD.MODIFICABILE = 'Y'
             AND DR.ID_REVISIONE = (SELECT MAX(R2.ID_REVISIONE) FROM DOC_REVISIONI R2
                                    WHERE R2.ID_DOCUMENTO = DR.ID_DOCUMENTO)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId AND (DP.R = 'Y' OR DP.M = 'Y'))))
          ) AND DR.ID_UTENTE_ESTR = @userId AND DR.COMPUTER_NAME = @web",
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0, web = "web" }, tx);
        // Not found, forbidden and not leased as 'web' by this user all come back as NotOwned.
        if (row == null) { tx.Rollback(); return new DocCheckoutResult(DocCheckoutStatus.NotOwned, null); }

        // Repeats the owner and 'web' guard, so a downgrade or undo that runs between the read and
        // this update affects zero rows instead of being overwritten.
        var rows = conn.Execute(@"
            UPDATE DOC_REVISIONI SET COMPUTER_NAME = @dl
             WHERE ID_REVISIONE = @idRevisione AND ID_UTENTE_ESTR = @userId AND COMPUTER_NAME = @web",
            new { idRevisione, userId, web = "web", dl = "web-dl" }, tx);
        // The row count is tested first, so lost ownership is reported as NotOwned even when the
        // file is also missing.
        if (rows != 1 || row.Document == null)
        {
            tx.Rollback();
            return new DocCheckoutResult(rows != 1 ? DocCheckoutStatus.NotOwned : DocCheckoutStatus.InvalidFile, null);
        }
        var compressed = row.IsCompressed?.Trim() is "Y" or "y";
        var bytes = compressed ? DocZip.Unzip(row.Document) : row.Document;
        var ext = (row.Estensione ?? "").Trim().TrimStart('.');
        var fileName = EnsureExtension(SafeFileName(
            !string.IsNullOrWhiteSpace(row.DescrDocumento) ? row.DescrDocumento
            : !string.IsNullOrWhiteSpace(row.CodDocumento) ? row.CodDocumento : "documento", "documento"), ext);

        tx.Commit();
        return new DocCheckoutResult(DocCheckoutStatus.Success, new DocFileBlob(bytes, fileName));
    }

    /// <summary>All revisions currently checked out by this user as a web editor — a live OnlyOffice edit
    /// (COMPUTER_NAME='web') or a plain download (COMPUTER_NAME='web-dl', see
    /// DowngradeCheckoutToDownload).</summary>
    public List<DocCheckoutItem> ActiveWebCheckouts(int userId)
    {
        using var conn = _db.Create();
        // Returns both lease kinds, ordered oldest extraction first, with code and description
        // breaking ties.
        var rows = conn.Query<CheckoutRow>(@"
            SELECT DR.ID_REVISIONE AS IdRevisione, DD.ID_DOCUMENTO AS IdDocumento,
                   DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
                   DR.ESTENSIONE_FILE AS Estensione, DR.DATA_ESTRAZIONE AS DataEstrazione,
                   DR.COMPUTER_NAME AS ComputerName
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DR.ID_UTENTE_ESTR=@userId AND DR.COMPUTER_NAME IN ('web','web-dl')
            ORDER BY DR.DATA_ESTRAZIONE, DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO",
            new { userId });
        // The edit flag is computed by DocRevisionCheckout.IsOnlyOfficeEdit from each row's
        // COMPUTER_NAME and extension.
        return rows.Select(r => new DocCheckoutItem(r.IdRevisione, r.IdDocumento, r.Codice,
            r.Descrizione, r.Estensione, r.DataEstrazione, DocRevisionCheckout.IsOnlyOfficeEdit(r.ComputerName, r.Estensione))).ToList();
    }

    /// <summary>Whether the parameter-based user-rights mode is enabled — the mode in which a document can be made invisible per-user.</summary>
    public bool ScopeBasedVisibility()
    {
        using var conn = _db.Create();
        // When the table is empty or the value is null, the ?. chain yields null and the result is
        // false; a value of " y " gives true.
        return string.Equals(conn.ExecuteScalar<string>("SELECT TOP 1 ENABLE_SCOPE_BASED_USER_VISIBILITY FROM TAB_PARAMETRI_1")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Check a revision back in: replace the main file (DOC_FILES.DOCUMENT/FILE_SIZE for the row the
    /// revision points at) and clear the checkout lock. Refused unless the row is still checked out
    /// (ID_UTENTE_ESTR=userId, COMPUTER_NAME='web' or 'web-dl') by this user, and unless the extension
    /// is unchanged or allowExtensionChange is set (a mismatch is rejected as an invalid file). Both
    /// updates must each affect exactly one row (decided in the DB, not by an advisory preflight a
    /// concurrent undo could slip past) — otherwise return NotOwned.
    /// </summary>
    public DocCheckoutStatus CheckinRevision(int idRevisione, int userId, bool isAdmin, string? uploadedExtension, byte[] rawContent, bool allowExtensionChange = false)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // Uses the same visibility filter as the downgrade, but accepts a lease held as either
        // 'web' or 'web-dl'.
        var row = conn.QueryFirstOrDefault<CheckoutTargetRow>(@"
        SELECT DR.ID_DOC_FILE AS IdFile, DR.ESTENSIONE_FILE AS Estensione,
               DD.COD_DOCUMENTO AS CodDocumento, DD.DESCR_DOCUMENTO AS DescrDocumento,
               DR.ID_UTENTE_ESTR AS IdUtenteEstr, DR.COMPUTER_NAME AS ComputerName,
               DF.DOCUMENT AS Document, DF.IS_COMPRESSED AS IsCompressed
        FROM DOC_REVISIONI DR
          INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DR.ID_DOC_FILE
        WHERE DR.ID_REVISIONE = @idRevisione
          AND (
            (DR.DATA_CREAZIONE IS NOT NULL AND DR.DATA_APPROVAZIONE IS NULL
             AND NOT EXISTS (SELECT 1 FROM DOC_VERIFICHE DV WHERE DV.ID_REVISIONE = DR.ID_REVISIONE)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId
                 AND (DP.R = 'Y' OR DP.V = 'Y' OR DP.REV = 'Y' OR DP.M = 'Y'))))
            OR
            (DR.DATA_APPROVAZIONE IS NOT NULL AND DR.DATA_CONSERVAZIONE IS NULL
             AND DTD.MODIFICABILE = 'Y'
             AND DR.ID_REVISIONE = (SELECT MAX(R2.ID_REVISIONE) FROM DOC_REVISIONI R2
                                    WHERE R2.ID_DOCUMENTO = DR.ID_DOCUMENTO)
             AND (@isAdmin = 1 OR EXISTS (
               SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                 AND DP.ID_UTENTE = @userId AND (DP.R = 'Y' OR DP.M = 'Y'))))
          ) AND DR.ID_UTENTE_ESTR = @userId AND DR.COMPUTER_NAME IN ('web','web-dl')",
            new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 }, tx);
        if (row == null) { tx.Rollback(); return DocCheckoutStatus.NotOwned; }

        // Both extensions are trimmed and lose their leading dot before the case-insensitive
        // comparison.
        var oldExt = (row.Estensione ?? "").Trim().TrimStart('.');
        var newExt = (uploadedExtension ?? "").Trim().TrimStart('.');
        // Example: stored ".DOCX" and uploaded "docx" count as unchanged. A null upload against
        // stored "pdf" counts as changed and returns InvalidFile unless allowExtensionChange is
        // set.
        var extChanged = !string.Equals(oldExt, newExt, StringComparison.OrdinalIgnoreCase);
        if (extChanged && !allowExtensionChange) { tx.Rollback(); return DocCheckoutStatus.InvalidFile; }
        // By default the extension stays fixed once created; allowExtensionChange relaxes that rule.

        var ext = extChanged ? newExt : oldExt;
        // Keeps the stored dot convention: with stored ".docx" and new "pdf" it writes ".pdf", and
        // with stored "docx" it writes "pdf".
        var extDot = (row.Estensione ?? "").TrimStart().StartsWith(".") ? "." + ext : ext;
        var compressed = row.IsCompressed?.Trim() is "Y" or "y";
        // Content is re-zipped only when the row is already compressed, and FILE_SIZE always
        // records the raw length.
        var stored = compressed ? DocZip.Zip(rawContent, row.IdFile, ext.Length > 0 ? "." + ext : "") : rawContent;

        // This file update carries no ownership guard of its own. It relies on the guarded read
        // above and on the rows2 check below rolling it back.
        var rows = conn.Execute(
            "UPDATE DOC_FILES SET DOCUMENT=@doc, FILE_SIZE=@size WHERE ID_DOC_FILE=@idFile",
            new { doc = stored, size = rawContent.Length, idFile = row.IdFile }, tx);

        // Clears the lease only if this user still holds it as 'web' or 'web-dl', and stamps this
        // user as the last modifier.
        var rows2 = conn.Execute(@"
            UPDATE DOC_REVISIONI
               SET ID_UTENTE_ESTR=NULL, DATA_ESTRAZIONE=NULL, COMPUTER_NAME=NULL,
                   ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE(), ESTENSIONE_FILE=@storedExt
             WHERE ID_REVISIONE=@idRevisione AND ID_UTENTE_ESTR=@userId AND COMPUTER_NAME IN ('web','web-dl')",
            new { idRevisione, userId, storedExt = extDot }, tx);
        // If either count is wrong, both updates are rolled back, including the overwritten file
        // bytes.
        if (rows != 1 || rows2 != 1) { tx.Rollback(); return DocCheckoutStatus.NotOwned; }
        tx.Commit();
        return DocCheckoutStatus.Success;
    }

    /// <summary>
    /// Runs as one statement with no transaction. Any lease, whatever its COMPUTER_NAME, can be
    /// cleared by its holder or by an admin, and the join needs the parent document row to exist. A
    /// revision with no lease, or one held by someone else for a non-admin, returns NotOwned.
    /// </summary>
    public DocCheckoutStatus UndoRevisionCheckout(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        var rows = conn.Execute(@"
            UPDATE DR SET ID_UTENTE_ESTR=NULL, DATA_ESTRAZIONE=NULL, COMPUTER_NAME=NULL
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO=DR.ID_DOCUMENTO
            WHERE DR.ID_REVISIONE=@idRevisione AND DR.ID_UTENTE_ESTR IS NOT NULL
              AND (DR.ID_UTENTE_ESTR=@userId OR @isAdmin=1)
              ", new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 });
        return rows == 1 ? DocCheckoutStatus.Success : DocCheckoutStatus.NotOwned;
    }
}
