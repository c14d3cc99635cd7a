/*
 * Handles physical deletion, moves, renames and copies in the document archive, and reads a few
 * switches from DOC_PARAMETRI. Each mutating method opens its own connection and a Serializable
 * transaction, and takes UPDLOCK/HOLDLOCK on most rows it checks. It returns a status as soon as a
 * guard fails, rolling back first, so nothing is written unless every guard passes. Permission
 * rests on CanAdminFolder or on a DOC_PERMESSI row with M = 'Y', and administrators skip those
 * checks. The deletion paths share DeletionDisabled, TotalDeleteBlock and DeleteDocumentsCascade
 * with the rest of the partial class.
 */
using System;
using System.Linq;
using Dapper;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>Previews the legacy physical deletion guards without mutating data.</summary>
    /// <param name="idDocumento">Document identifier.</param>
    /// <param name="userId">Current user identifier.</param>
    /// <param name="isAdmin">True for administrator group members.</param>
    public DocDeletePreview PreviewDeleteTotale(int idDocumento, int userId, bool isAdmin)
    {
        // Runs with no transaction (null is passed to every helper), so the answer is a snapshot.
        // DeleteDocumentTotale repeats each guard under locks, and its result can differ if data
        // changes in between.
        using var conn = _db.Create();
        conn.Open();

        // The guards run in the same order as in DeleteDocumentTotale: disabled, not found,
        // forbidden, then the domain block. That keeps the preview's status matching the status
        // the real delete would return.
        if (DeletionDisabled(conn, null))
            return new(false, DocDeleteStatus.Disabled, false);

        // Reading as int? means a missing document gives null instead of 0. A NULL ID_CARTELLA
        // also comes back null and is reported as NotFound.
        var folderId = conn.QueryFirstOrDefault<int?>(
            "SELECT ID_CARTELLA FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento });
        if (folderId is null)
            return new(false, DocDeleteStatus.NotFound, false);
        if (!CanAdminFolder(conn, null, folderId.Value, userId, isAdmin))
            return new(false, DocDeleteStatus.Forbidden, false);

        // Deletion is allowed only when TotalDeleteBlock returns null, and the non-null block
        // doubles as the reason. The earlier exits always report false for the TypeConfirmRequired
        // value.
        var block = TotalDeleteBlock(conn, null, idDocumento);
        return new(block is null, block, TypeConfirmRequired(conn));
    }

    /// <summary>Physically deletes a document through the transactional domain cascade.</summary>
    /// <param name="idDocumento">Document identifier.</param>
    /// <param name="userId">Current user identifier.</param>
    /// <param name="isAdmin">True for administrator group members.</param>
    public DocDeleteResult DeleteDocumentTotale(int idDocumento, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        // Serializable isolation plus UPDLOCK, HOLDLOCK on the document row below stop another
        // session from changing or removing the row between the guards and the cascade.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        if (DeletionDisabled(conn, tx))
        {
            tx.Rollback();
            return new(DocDeleteStatus.Disabled);
        }

        var document = conn.QueryFirstOrDefault<ProprietaRow>(
            "SELECT ID_CARTELLA AS IdCartella, STATO AS Stato FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, tx);
        if (document is null)
        {
            tx.Rollback();
            return new(DocDeleteStatus.NotFound);
        }

        // The permission check uses the folder read under lock, not a value supplied by the
        // caller.
        if (!CanAdminFolder(conn, tx, document.IdCartella, userId, isAdmin))
        {
            tx.Rollback();
            return new(DocDeleteStatus.Forbidden);
        }

        var block = TotalDeleteBlock(conn, tx, idDocumento);
        if (block is not null)
        {
            tx.Rollback();
            return new(block.Value);
        }

        // The cascade takes a collection so DeleteFolderTree can reuse it for a whole set of
        // documents. Here it gets a single id.
        DeleteDocumentsCascade(conn, tx, new[] { idDocumento });
        tx.Commit();
        return new(DocDeleteStatus.Success);
    }
    public bool DeletionEnabled()
    {
        // Inverse of DeletionDisabled, checked outside any transaction.
        using var conn = _db.Create(); conn.Open(); return !DeletionDisabled(conn, null);
    }
    public bool LockDateOnApproval()
    {
        using var conn = _db.Create(); conn.Open();
        // True only when the value from the first row returned, after trimming, is exactly "Y"
        // (case-sensitive). No row or a NULL value gives false.
        return conn.ExecuteScalar<string?>("SELECT TOP 1 LOCK_DATE_ON_APPROVAL FROM DOC_PARAMETRI")?.Trim() == "Y";
    }
    public bool UnapprovalEnabled()
    {
        using var conn = _db.Create();
        // The connection is not opened explicitly; Dapper opens a closed connection for the call
        // and closes it afterwards. Unlike LockDateOnApproval, the test ignores case and is
        // negated, so "y " blocks unapproval, while no row or NULL leaves it enabled.
        return !string.Equals(conn.ExecuteScalar<string?>("SELECT TOP 1 IMPEDISCI_DISAPPROVAZIONE FROM DOC_PARAMETRI")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Loads one revision's approval and main-file settings for the generated PDF flow.</summary>
    public DocAutoPdfSource? GetAutoPdfSource(int idRevisione, int userId, bool isAdmin)
    {
        using var conn = _db.Create(); conn.Open();
        // Each 'Y' flag is cast to BIT so Dapper maps it to bool. CanApprova is true for
        // administrators or for users holding A or M on the document's folder, which is why
        // isAdmin is sent as 0/1. The LEFT JOIN leaves MainFileId and MainSize at 0 when the
        // revision has no file. Title tries the description and then the code: a description of '
        // ' is not NULL, so the code is skipped, the trimmed '' becomes NULL through NULLIF, and
        // 'documento' is used. Returns null when the revision or its document or type row is
        // missing.
        return conn.QueryFirstOrDefault<DocAutoPdfSource>("""
            SELECT CAST(CASE WHEN DTD.CREAZIONE_PDF = 'Y' THEN 1 ELSE 0 END AS BIT) AS CreazionePdf,
                   CAST(CASE WHEN DTD.AUTO_SUBSTITUTE = 'Y' THEN 1 ELSE 0 END AS BIT) AS AutoSubstitute,
                   CAST(CASE WHEN DTD.VERIFICA_E_APPROVA = 'Y' THEN 1 ELSE 0 END AS BIT) AS VerificaEApprova,
                   CAST(CASE WHEN @isAdmin = 1 OR EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                         WHERE DP.ID_CARTELLA = DD.ID_CARTELLA AND DP.ID_UTENTE = @userId AND (DP.A='Y' OR DP.M='Y'))
                        THEN 1 ELSE 0 END AS BIT) AS CanApprova,
                   ISNULL(DR.ID_DOC_FILE, 0) AS MainFileId, DR.ESTENSIONE_FILE AS MainExt, ISNULL(DF.FILE_SIZE, 0) AS MainSize,
                   ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(DD.DESCR_DOCUMENTO, DD.COD_DOCUMENTO))), ''), 'documento') AS Title
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
              LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE = DR.ID_DOC_FILE
            WHERE DR.ID_REVISIONE = @idRevisione
            """, new { idRevisione, userId, isAdmin = isAdmin ? 1 : 0 });
    }

    /// <summary>Moves one document to a folder after legacy source and destination administration checks.</summary>
    /// <param name="idDocumento">Document identifier.</param>
    /// <param name="idCartellaTarget">Destination folder identifier.</param>
    /// <param name="userId">Current user identifier.</param>
    /// <param name="isAdmin">True for administrator group members.</param>
    public DocMoveResult MoveDocument(int idDocumento, int idCartellaTarget, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Locks the document row for the rest of the transaction so its current folder cannot
        // change while permissions are evaluated.
        var document = conn.QueryFirstOrDefault<ProprietaRow>(
            "SELECT ID_CARTELLA AS IdCartella, STATO AS Stato FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, tx);
        if (document is null)
        {
            tx.Rollback();
            return new(DocMoveStatus.NotFound);
        }

        // Only existence is checked here; the destination's profile or template state is not
        // tested.
        var targetExists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartellaTarget",
            new { idCartellaTarget }, tx);
        if (targetExists == 0)
        {
            tx.Rollback();
            return new(DocMoveStatus.FolderNotFound);
        }

        // The user must administer both the current and the target folder. The second check is
        // skipped once the first fails. Moving a document to the folder it is already in passes
        // every check and rewrites the same value.
        if (!CanAdminFolder(conn, tx, document.IdCartella, userId, isAdmin) ||
            !CanAdminFolder(conn, tx, idCartellaTarget, userId, isAdmin))
        {
            tx.Rollback();
            return new(DocMoveStatus.Forbidden);
        }

        conn.Execute("UPDATE DOC_DOCUMENTI SET ID_CARTELLA = @idCartellaTarget WHERE ID_DOCUMENTO = @idDocumento",
            new { idCartellaTarget, idDocumento }, tx);
        tx.Commit();
        return new(DocMoveStatus.Success);
    }

    /// <summary>Physically deletes a folder tree, moving documents linked elsewhere to a destination folder first.</summary>
    public DocFolderMutationResult DeleteFolderTree(int idCartella, int? destinationFolderId, int userId, bool isAdmin, int profId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // An empty list means there is nothing to delete, reported as NotFound.
        var folderIds = DeleteTreeFolderIds(conn, tx, idCartella, profId);
        if (folderIds.Count == 0)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.NotFound, null);
        }

        // Only the root folder's M permission is checked for non-administrators. Subfolders in
        // folderIds are not checked one by one.
        if (!isAdmin &&
            conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END
                """, new { idCartella, userId }, tx) != 1)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.Forbidden, null);
        }

        // A document counts as linked if any of these tables references it, or if a checklist row
        // with IDKORD=12 points at one of its revisions. The same predicate is used as is and
        // negated, and EXISTS never yields unknown, so each document in the tree lands in exactly
        // one of the two lists below.
        const string dependencies = """
            EXISTS (SELECT 1 FROM PRG_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM ART_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM CES_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM MAN_TIPI_OPERAZIONI X WHERE X.ID_DOCUMENTO_SPREADSHEET=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM MAN_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM PER_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM GCF_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM CIS_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM EVA_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM EVA_TEMPL_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM FUN_DOCUMENTI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM MSQ_PROCESSI_DOC X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM DOC_COLLEGATI X WHERE X.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            OR EXISTS (SELECT 1 FROM VFO_TIPOLOGIE X WHERE X.ID_DOCUMENTO_QUEST=DD.ID_DOCUMENTO)
            OR EXISTS (
                SELECT 1 FROM DOC_REVISIONI R
                INNER JOIN MAN_PRG_MATERIALI_CHKLIST X ON X.IDMODULE=R.ID_REVISIONE AND X.IDKORD=12
                WHERE R.ID_DOCUMENTO=DD.ID_DOCUMENTO)
            """;
        // Linked documents are kept and moved to the destination folder. The rest are physically
        // deleted.
        var linkedIds = conn.Query<int>(
            "SELECT DD.ID_DOCUMENTO FROM DOC_DOCUMENTI DD WITH (UPDLOCK, HOLDLOCK) WHERE DD.ID_CARTELLA IN @folderIds AND (" + dependencies + ")",
            new { folderIds }, tx).ToList();
        var deletedIds = conn.Query<int>(
            "SELECT DD.ID_DOCUMENTO FROM DOC_DOCUMENTI DD WITH (UPDLOCK, HOLDLOCK) WHERE DD.ID_CARTELLA IN @folderIds AND NOT (" + dependencies + ")",
            new { folderIds }, tx).ToList();

        // If any document about to be deleted has a revision with ID_UTENTE_ESTR set, the whole
        // operation stops with NotEmpty. Linked documents are not tested because they survive the
        // delete, and the query is skipped when nothing is to be deleted.
        if (deletedIds.Count != 0 &&
            conn.ExecuteScalar<int>("""
                SELECT COUNT(*) FROM DOC_REVISIONI WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_DOCUMENTO IN @deletedIds AND ID_UTENTE_ESTR IS NOT NULL
                """, new { deletedIds }, tx) != 0)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.NotEmpty, null);
        }

        if (linkedIds.Count != 0)
        {
            // The destination is needed only when linked documents exist. It must be given,
            // positive, and outside the tree being removed, or the moved documents would be
            // deleted with it: deleting folder 5 with child 7 and destination 7 returns
            // InvalidDestination.
            if (destinationFolderId is not { } destination || destination <= 0 || folderIds.Contains(destination))
            {
                tx.Rollback();
                return new(DocFolderMutationStatus.InvalidDestination, null);
            }

            // The destination must belong to the same profile and not be a template folder. The
            // row is locked so it cannot vanish before the move.
            var destinationExists = conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                  SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK,HOLDLOCK)
                  WHERE ID_CARTELLA=@destination AND PROF_ID=@profId AND ID_TEMPLATE IS NULL
                ) THEN 1 ELSE 0 END
                """, new { destination, profId }, tx) == 1;
            var canAdminDestination = isAdmin || conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                  SELECT 1 FROM DOC_PERMESSI WHERE ID_CARTELLA=@destination
                    AND ID_UTENTE=@userId AND M='Y'
                ) THEN 1 ELSE 0 END
                """, new { destination, userId }, tx) == 1;
            if (!destinationExists || !canAdminDestination)
            {
                tx.Rollback();
                // A missing destination yields InvalidDestination even when permission is also
                // lacking. Only an existing destination the user cannot administer yields
                // Forbidden.
                return new(destinationExists ? DocFolderMutationStatus.Forbidden : DocFolderMutationStatus.InvalidDestination, null);
            }

            // The linked documents are moved before the cascade and the structure delete, so they
            // are out of folderIds when those run.
            conn.Execute("UPDATE DOC_DOCUMENTI SET ID_CARTELLA=@destination WHERE ID_DOCUMENTO IN @linkedIds",
                new { destination, linkedIds }, tx);
        }

        DeleteDocumentsCascade(conn, tx, deletedIds);
        // Project references to the removed folders are cleared, and their auto-distribution rows
        // deleted, before the stored procedure removes the folder structure from the root id.
        conn.Execute("UPDATE PRG_PROGETTI SET ID_CARTELLA_DOC=NULL WHERE ID_CARTELLA_DOC IN @folderIds", new { folderIds }, tx);
        conn.Execute("DELETE FROM DOC_AUTO_DISTRIBUTION WHERE ID_CARTELLA IN @folderIds", new { folderIds }, tx);
        conn.Execute("dbo.sp_EliminaStruttura @idCartella", new { idCartella }, tx);
        tx.Commit();
        return new(DocFolderMutationStatus.Success, null);
    }

    /// <summary>Updates a non-template folder description inside the selected profile.</summary>
    public DocFolderMutationResult RenameFolder(int idCartella, string descr, int userId, bool isAdmin, int profId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);

        // Only non-template folders of the given profile can be renamed. Other folders read as
        // NotFound, not Forbidden.
        var exists = conn.ExecuteScalar<int>("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @idCartella AND PROF_ID = @profId
                  AND ID_TEMPLATE IS NULL)
              THEN 1 ELSE 0 END
            """, new { idCartella, profId }, tx);
        if (exists == 0)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.NotFound, null);
        }

        if (!isAdmin &&
            conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END
                """, new { idCartella, userId }, tx) != 1)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.Forbidden, null);
        }

        // The update repeats the profile and template filters, so the row count confirms what was
        // changed. The folder id is returned whether or not a row was updated.
        var rows = conn.Execute("""
            UPDATE DOC_CARTELLE
            SET DESCR_CARTELLA = @descr,
                DATA_MODIFICA = GETDATE(),
                ID_MODIFICATORE = @userId
            WHERE ID_CARTELLA = @idCartella AND PROF_ID = @profId
              AND ID_TEMPLATE IS NULL
            """, new { idCartella, descr, userId, profId }, tx);
        // Committing when rows is not 1 is harmless because nothing was written.
        tx.Commit();
        return new(rows == 1 ? DocFolderMutationStatus.Success : DocFolderMutationStatus.NotFound, idCartella);
    }

    /// <summary>Copies a folder tree through the legacy stored procedure while validating all affected rows.</summary>
    public DocFolderMutationResult CopyFolderTree(
        int sourceFolderId,
        int destinationFolderId,
        int userId,
        bool isAdmin,
        int profId)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // The recursive CTE collects the source folder and every descendant in the same profile. A
        // template folder is dropped and its branch is not followed. MAXRECURSION 32767 is the
        // highest depth SQL Server accepts. The list is used only to detect a missing source and
        // to reject a destination inside the tree.
        var folderIds = conn.Query<int>("""
            ;WITH Tree AS (
                SELECT ID_CARTELLA
                FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @sourceFolderId AND PROF_ID = @profId AND ID_TEMPLATE IS NULL
                UNION ALL
                SELECT C.ID_CARTELLA
                FROM DOC_CARTELLE C WITH (UPDLOCK, HOLDLOCK)
                INNER JOIN Tree T ON C.ID_PADRE = T.ID_CARTELLA
                WHERE C.PROF_ID = @profId AND C.ID_TEMPLATE IS NULL
            )
            SELECT ID_CARTELLA FROM Tree OPTION (MAXRECURSION 32767)
            """, new { sourceFolderId, profId }, tx).ToList();
        if (folderIds.Count == 0)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.NotFound, null);
        }

        // A destination of zero or below means the copy gets no parent, and null is passed to the
        // stored procedure.
        int? parentId = destinationFolderId <= 0 ? null : destinationFolderId;
        if (parentId is not null &&
            conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @destinationId AND PROF_ID = @profId AND ID_TEMPLATE IS NULL)
                  THEN 1 ELSE 0 END
                """, new { destinationId = parentId.Value, profId }, tx) == 0)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.NotFound, null);
        }

        // Copying a folder into its own subtree is rejected: source 5 with destination 7, a child
        // of 5, gives InvalidDestination.
        if (parentId is not null && folderIds.Contains(parentId.Value))
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.InvalidDestination, null);
        }

        var canAdminSource = isAdmin ||
            conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @sourceFolderId AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END
                """, new { sourceFolderId, userId }, tx) == 1;
        // With no parent, only administrators pass. A non-administrator copying with
        // destinationFolderId 0 gets Forbidden.
        var canAdminDestination = isAdmin || (parentId is not null &&
            conn.ExecuteScalar<int>("""
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @destinationId AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END
                """, new { destinationId = parentId.Value, userId }, tx) == 1);
        if (!canAdminSource || !canAdminDestination)
        {
            tx.Rollback();
            return new(DocFolderMutationStatus.Forbidden, null);
        }

        // The new root id is drawn from the DOCN_ID_CARTELLA sequence inside this transaction. The
        // stored procedure gets that id for the copy, along with the source, parent, user and
        // profile.
        var newFolderId = Syrilio.Common.Sequences.NextId(conn, tx, "DOCN_ID_CARTELLA");
        conn.Execute(
            "dbo.sp_DuplicaCartelleDoc @newFolderId, @sourceFolderId, @parentId, @userId, @profId",
            new { newFolderId, sourceFolderId, parentId, userId, profId }, tx);
        // Runs after the copy so the new folder's permission rows exist when read permissions are
        // refreshed.
        GrantReadOnAncestors(conn, tx, newFolderId);
        tx.Commit();
        return new(DocFolderMutationStatus.Success, newFolderId);
    }

    /// <summary>Refreshes read permissions for every user holding a permission on the folder.</summary>
    private static void GrantReadOnAncestors(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, int folderId)
    {
        // DISTINCT calls the procedure once per user, and only for users that exist in NGT_UTENTI.
        // ToList reads all ids first, so the reader is closed before the same connection runs the
        // stored procedure calls.
        foreach (var userId in conn.Query<int>("""
            SELECT DISTINCT DP.ID_UTENTE
            FROM DOC_PERMESSI DP INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DP.ID_UTENTE
            WHERE DP.ID_CARTELLA = @folderId
            """, new { folderId }, tx).ToList())
        {
            // Runs once per user with a permission on the folder, inside the caller's transaction,
            // so a rollback also undoes these updates.
            conn.Execute("dbo.sp_UpdatePermessiLettura @folderId, @idUtente", new { folderId, idUtente = userId }, tx);
        }
    }
}
