/*
 * Reads and changes document-archive folders and documents with Dapper, and each public method
 * opens its own connection from _db. The read methods turn bool flags into 0/1 SQL parameters and
 * map the rows to records. Foglio runs a header query and only then asks Destinatari for the
 * recipients. Each write method runs in one serializable transaction, puts UPDLOCK/HOLDLOCK on the
 * rows it checks, and rolls back with a status result at the first check that fails. Folder-tree
 * deletion starts from a recursive id query that PreviewDeleteFolderTree uses.
 * DeleteDocumentsCascade removes documents and their dependents in a fixed order inside a
 * transaction the caller supplies.
 */
namespace Syrilio.Documenti.Archivio;

using System.Data;
using Dapper;

/// <summary>
/// Repository for the document Registro (register search), the distribution
/// "foglio" (sheet) view, the folder tree and folder/document deletion.
/// </summary>
public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Only an exact "Y" gives true. Null, a missing row or a padded value such as "Y " give false,
    /// because this value is not trimmed the way DeletionDisabled trims its flag.
    /// </summary>
    public bool AllowRevisionsWithoutFile()
    {
        using IDbConnection conn = _db.Create();
        return conn.ExecuteScalar<string>(
            "SELECT TOP 1 ALLOW_REVISIONS_WITHOUT_FILE FROM DOC_PARAMETRI") == "Y";
    }

    /// <summary>List register rows visible to the user within a profile.
    /// Pass a single <paramref name="idCartella"/> or a set of selected
    /// <paramref name="idCartelle"/> nodes.</summary>
    public List<RegistroRow> Registro(
        int userId,
        bool isAdmin,
        int profId,
        int? idCartella,
        bool tutteRevisioni,
        bool soloAttivi,
        IReadOnlyCollection<int>? idCartelle = null)
    {
        using IDbConnection conn = _db.Create();
        // A non-null idCartelle wins even when it is empty. So an empty list passed together with
        // idCartella = 5 gives no folder filter at all.
        IReadOnlyCollection<int> selectedFolders = idCartelle
            ?? (idCartella.HasValue ? new[] { idCartella.Value } : Array.Empty<int>());
        // Drops ids of zero or below, such as the virtual root -1, and drops duplicates: {-1, 5,
        // 5, 7} becomes {5, 7}.
        int[] en = selectedFolders.Where(id => id > 0).Distinct().ToArray();
        // When no positive id remains, useCartelle is 0 and idCartelle carries a single 0, so the
        // list parameter Dapper expands is never empty.
        return conn.Query<RegistroRow>(RegistroSql, new
        {
            userId,
            isAdmin = isAdmin ? 1 : 0,
            profId,
            useCartelle = en.Length != 0 ? 1 : 0,
            idCartelle = en.Length != 0 ? en : new[] { 0 },
            tutteRevisioni = tutteRevisioni ? 1 : 0,
            soloAttivi = soloAttivi ? 1 : 0
        }).ToList();
    }

    /// <summary>The distribution sheet header + recipient list, or null when not visible.</summary>
    public FoglioDistribuzione? Foglio(int idDistribuzione, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // A missing header row ends the call with null, and the recipient query never runs in that
        // case.
        FoglioHeader? header = conn.QueryFirstOrDefault<FoglioHeader>(
            FoglioHeaderSql,
            new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 });
        if (header is null)
        {
            return null;
        }
        // Recipients are read with the same distribution id, user and admin flag as the header, so
        // both halves use the same visibility inputs.
        DocDistribDestinatari recipients = Destinatari(idDistribuzione, userId, isAdmin);
        return new FoglioDistribuzione(header, recipients);
    }

    /// <summary>Template names usable as document folders; admins get all.</summary>
    public List<string> Templates(int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        // For non-admins the rule is all or nothing: their NGT_UTENTI row needs TEMPLATES = 'Y',
        // otherwise the EXISTS fails and the list is empty. Only folders with both ID_TEMPLATE and
        // TEMPLATE set count, and DISTINCT merges a name shared by many folders.
        const string sql = @"
            SELECT DISTINCT DC.TEMPLATE
            FROM DOC_CARTELLE DC
            WHERE DC.ID_TEMPLATE IS NOT NULL AND DC.TEMPLATE IS NOT NULL
              AND (@isAdmin = 1 OR EXISTS (SELECT 1 FROM NGT_UTENTI U
                  WHERE U.ID_UTENTE = @userId AND U.TEMPLATES = 'Y'))
            ORDER BY DC.TEMPLATE";
        return conn.Query<string>(sql, new { userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
    }

    /// <summary>Full folder tree for a profile (flat list with parent links).
    /// TEMPLATE mode restricts to folders under the selected template name.</summary>
    public List<DocFolder> FolderTree(int userId, bool isAdmin, int profId,
        DocArchiveSource source = DocArchiveSource.Company, string? template = null)
    {
        // Template mode with a blank or null name returns an empty list without opening a
        // connection.
        if (source == DocArchiveSource.Template && string.IsNullOrWhiteSpace(template))
        {
            return new List<DocFolder>();
        }
        using IDbConnection conn = _db.Create();
        // source is sent as its int value, and sourceRead is 1 for every source other than
        // Company. template stays null in company mode unless the caller passes one.
        List<DocFolder> folders = conn.Query<DocFolder>(FolderTreeSql, new
        {
            userId,
            isAdmin = isAdmin ? 1 : 0,
            profId,
            source = (int)source,
            template,
            sourceRead = source != DocArchiveSource.Company ? 1 : 0
        }).ToList();
        // Only admins in company mode get the virtual root at index 0, built with every right.
        // Other callers get just the query rows.
        if (source == DocArchiveSource.Company & isAdmin)
        {
            folders.Insert(0, RootFolder(true));
        }
        return folders;
    }

    /// <summary>The virtual top-level folder shown in company mode.</summary>
    public static DocFolder RootFolder(bool isAdmin) => new(
        Id: -1, IdPadre: null, Descr: "<Livello principale>",
        AutoDistrib: false, AutoDistribConfigured: false, OnlyRead: !isAdmin,
        CanDistribuzione: isAdmin, CanAdmin: isAdmin, CanEdit: isAdmin,
        CanVerifica: isAdmin, CanVRaw: isAdmin, CanApprova: isAdmin,
        CanRev: isAdmin, CanInsert: isAdmin, CanInsertNewDocument: isAdmin);

    /// <summary>
    /// Adds the root only in company mode, and only when index 0 is not already id -1, so a second
    /// call or an admin FolderTree result gains nothing. The list is changed in place and returned.
    /// An empty list becomes just the root. With isAdmin false the root is read-only and has no
    /// rights.
    /// </summary>
    public static List<DocFolder> WithLivelloPrincipale(
        List<DocFolder> folders, DocArchiveSource source, bool isAdmin)
    {
        if (source == DocArchiveSource.Company
            && (folders.Count == 0 || folders[0].Id != -1))
        {
            folders.Insert(0, RootFolder(isAdmin));
        }
        return folders;
    }

    /// <summary>
    /// An idPadre of zero or less, such as the virtual root's -1, means a new top-level folder. The
    /// serializable transaction and the lock hints keep the checked parent and permission rows
    /// fixed until commit.
    /// </summary>
    public DocFolderMutationResult CreateFolder(int idPadre, string descr, int userId, bool isAdmin, int profId)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

        bool isRoot = idPadre <= 0;
        if (!isRoot)
        {
            // The parent must belong to the same profile and must not be a template folder. A
            // parent in another profile gives the same NotFound as a missing one.
            int parentExists = conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @idPadre AND PROF_ID = @profId AND ID_TEMPLATE IS NULL)
                  THEN 1 ELSE 0 END",
                new { idPadre, profId }, transaction: tx);
            if (parentExists == 0)
            {
                tx.Rollback();
                return new DocFolderMutationResult(DocFolderMutationStatus.NotFound);
            }
        }
        if (!isAdmin)
        {
            // Non-admins can never create top-level folders: for a root request allowed is 0, so
            // they get Forbidden. For a sub-folder they need M = 'Y' on the parent.
            int allowed = isRoot ? 0 : conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                    WHERE ID_CARTELLA = @idPadre AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END", new { idPadre, userId }, transaction: tx);
            if (allowed != 1)
            {
                tx.Rollback();
                return new DocFolderMutationResult(DocFolderMutationStatus.Forbidden);
            }
        }

        // The id comes from Common.Sequences.NextId with the named sequence, on the same
        // connection and transaction. It is used for both the folder row and its permission rows.
        int newId = Common.Sequences.NextId(conn, tx, "DOCN_ID_CARTELLA");

        const string insert = @"
            INSERT INTO DOC_CARTELLE
                (ID_CARTELLA, DESCR_CARTELLA, ID_PADRE, DATA_CREAZIONE, ID_CREATORE,
                 DATA_MODIFICA, ID_MODIFICATORE, PROF_ID)
            VALUES
                (@id, @descr, @parentId, GETDATE(), @userId, GETDATE(), @userId, @profId);";
        // parentId is null for a top-level folder. Creator and modifier are both userId, and both
        // dates are set by GETDATE().
        conn.Execute(insert, new
        {
            id = newId,
            descr,
            parentId = isRoot ? (int?)null : idPadre,
            userId,
            profId
        }, tx);

        // Only admins reach this branch, because non-admin root requests were already rejected, so
        // the full-rights row always goes to an admin user.
        if (isRoot)
        {
            // New root: creator gets full permissions row.
            const string perm = @"
                INSERT INTO DOC_PERMESSI (ID_UTENTE, ID_CARTELLA, L, R, V, A, D, M, REV, INS)
                VALUES (@userId, @id, 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y', 'Y')";
            conn.Execute(perm, new { id = newId, userId }, tx);
        }
        else
        {
            // Sub-folder: inherit all permissions from the parent folder.
            const string copyPerms = @"
                INSERT INTO DOC_PERMESSI (ID_UTENTE, ID_CARTELLA, L, R, V, A, D, M, REV, INS)
                SELECT ID_UTENTE, @id, L, R, V, A, D, M, REV, INS
                FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @idPadre";
            // The creator gets no row of their own here. A non-admin creator passed the M check,
            // so their parent row is among those copied.
            conn.Execute(copyPerms, new { id = newId, idPadre }, tx);
        }

        tx.Commit();
        return new DocFolderMutationResult(DocFolderMutationStatus.Success, newId);
    }

    /// <summary>
    /// Checks run in this order: the folder exists in the profile and is not a template; then, for
    /// non-admins, M on the folder itself; then emptiness. Unlike CreateFolder, a non-admin may
    /// delete a top-level folder if they hold M on it.
    /// </summary>
    public DocFolderMutationResult DeleteEmptyFolder(int idCartella, int userId, bool isAdmin, int profId)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

        int exists = conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @idCartella AND PROF_ID = @profId
                  AND ID_TEMPLATE IS NULL)
              THEN 1 ELSE 0 END",
            new { idCartella, profId }, transaction: tx);
        if (exists == 0)
        {
            tx.Rollback();
            return new DocFolderMutationResult(DocFolderMutationStatus.NotFound);
        }

        if (!isAdmin)
        {
            int allowed = conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_PERMESSI WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
              THEN 1 ELSE 0 END", new { idCartella, userId }, transaction: tx);
            if (allowed != 1)
            {
                tx.Rollback();
                return new DocFolderMutationResult(DocFolderMutationStatus.Forbidden);
            }
        }

        // The folder must be empty: no sub-folders and no documents.
        const string emptyCheck = @"
            SELECT
              (SELECT COUNT(*) FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK) WHERE ID_PADRE = @idCartella)
              + (SELECT COUNT(*) FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_CARTELLA = @idCartella)";
        // Adds sub-folders, whatever their profile, to documents. For example 2 sub-folders and 0
        // documents give 2, which means NotEmpty. HOLDLOCK range locks stop new children from
        // being inserted until commit.
        int children = conn.ExecuteScalar<int>(emptyCheck, new { idCartella }, transaction: tx);
        if (children != 0)
        {
            tx.Rollback();
            return new DocFolderMutationResult(DocFolderMutationStatus.NotEmpty);
        }

        // Permission rows go first, in the same transaction as the folder row.
        conn.Execute("DELETE FROM DOC_PERMESSI WHERE ID_CARTELLA = @idCartella", new { idCartella }, tx);
        int rows = conn.Execute("DELETE FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella", new { idCartella }, tx);
        tx.Commit();
        // The commit happens either way. Only exactly one deleted folder row counts as Success.
        return new DocFolderMutationResult(
            rows == 1 ? DocFolderMutationStatus.Success : DocFolderMutationStatus.NotFound);
    }

    /// <summary>
    /// The recursive CTE anchors on the chosen folder when it is in the profile and is not a
    /// template, then adds descendants that meet the same test. A child in another profile, or a
    /// template child, is not followed, and neither are its own children. A missing start folder
    /// gives an empty list. MAXRECURSION 32767 is the largest non-zero limit SQL Server accepts.
    /// </summary>
    private static List<int> DeleteTreeFolderIds(IDbConnection conn, IDbTransaction tx, int idCartella, int profId)
    {
        const string sql = @"
            ;WITH Tree AS (
                SELECT ID_CARTELLA
                FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
                WHERE ID_CARTELLA=@idCartella AND PROF_ID=@profId AND ID_TEMPLATE IS NULL
                UNION ALL
                SELECT C.ID_CARTELLA FROM DOC_CARTELLE C WITH (UPDLOCK, HOLDLOCK)
                INNER JOIN Tree T ON C.ID_PADRE=T.ID_CARTELLA
                WHERE C.PROF_ID=@profId AND C.ID_TEMPLATE IS NULL
            )
            SELECT ID_CARTELLA FROM Tree OPTION (MAXRECURSION 32767)";
        return conn.Query<int>(sql, new { idCartella, profId }, transaction: tx).ToList();
    }

    /// <summary>
    /// Returns null when the tree is empty or when a non-admin lacks M on the selected folder.
    /// Descendant folders are not checked for permission. Otherwise three read queries run and
    /// their results are returned together with the tree's folder ids.
    /// </summary>
    public DocFolderDeletePreview? PreviewDeleteFolderTree(
        int idCartella, int userId, bool isAdmin, int profId)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
        List<int> ids = DeleteTreeFolderIds(conn, tx, idCartella, profId);
        if (ids.Count == 0)
        {
            return null;
        }
        if (!isAdmin && conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA=@idCartella AND ID_UTENTE=@userId AND M='Y')
              THEN 1 ELSE 0 END", new { idCartella, userId }, transaction: tx) != 1)
        {
            return null;
        }
        // Document rows of the tree: latest revision, flags and size.
        const string docs = @"
            SELECT DD.ID_DOCUMENTO IdDocumento, DD.STATO Stato, DD.COD_DOCUMENTO Codice,
                   DD.DESCR_DOCUMENTO Descrizione, DT.DESCR_TIPO_DOCUMENTO TipoDocumento,
                   VR.NRO_REVISIONE NroRevisione, VR.DATA_APPROVAZIONE DataApprovazione,
                   VR.DATA_VALIDITA DataValidita, VR.ID_FILE IdFile, DF.FILE_SIZE FileSize,
                   CAST(CASE WHEN VD.DISTRIBUITA='Y' THEN 1 ELSE 0 END AS bit) Distribuita,
                   CAST(CASE WHEN EXISTS (
                     SELECT 1 FROM DOC_REVISIONI ER
                     WHERE ER.ID_DOCUMENTO=DD.ID_DOCUMENTO AND ER.ID_UTENTE_ESTR IS NOT NULL
                   ) THEN 1 ELSE 0 END AS bit) Estratto
            FROM DOC_DOCUMENTI DD
            LEFT JOIN DOC_TIPI_DOCUMENTO DT ON DT.ID_TIPO_DOCUMENTO=DD.ID_TIPO_DOCUMENTO
            LEFT JOIN V_DOC_REVISIONI_VALIDE VR ON VR.ID_DOCUMENTO=DD.ID_DOCUMENTO
            LEFT JOIN V_DOC_REVISIONI_DISTRIB VD ON VD.ID_REVISIONE=VR.ID_REVISIONE
            LEFT JOIN DOC_FILES DF ON DF.ID_DOC_FILE=VR.ID_FILE
            WHERE DD.ID_CARTELLA IN @folderIds AND ({0})
            ORDER BY DD.COD_DOCUMENTO, DD.DESCR_DOCUMENTO";
        // The {0} slot in the documents query takes a filter: FolderTreeDocumentLinks for the
        // referenced list, and the inline NOT(...) condition for the deletable list. LEFT JOINs
        // keep documents that have no valid revision, with null revision and file fields.
        List<DocFolderDeleteDocument> referenced = conn.Query<DocFolderDeleteDocument>(
            string.Format(docs, FolderTreeDocumentLinks),
            new { folderIds = ids }, tx).ToList();
        // A document is listed here only when none of the named tables points at it. That includes
        // checklist rows tied to one of its revisions with IDKORD = 12. Estratto is reported but
        // does not filter.
        List<DocFolderDeleteDocument> deletable = conn.Query<DocFolderDeleteDocument>(
            string.Format(docs, @"NOT (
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
            WHERE R.ID_DOCUMENTO=DD.ID_DOCUMENTO))"),
            new { folderIds = ids }, tx).ToList();
        // Projects whose document folder lies anywhere in the tree are listed, with a readable
        // path built by dbo.sf_CreaPathCartella.
        const string projects = @"
            SELECT PP.ID_PROGETTO IdProgetto, dbo.sf_CreaPathCartella(PP.ID_CARTELLA_DOC) Cartella,
                   PP.COD_PROGETTO+' - '+PP.DESCR_PROGETTO Progetto
            FROM PRG_PROGETTI PP WHERE PP.ID_CARTELLA_DOC IN @folderIds
            ORDER BY PP.COD_PROGETTO";
        List<DocFolderDeleteProject> blockingProjects = conn.Query<DocFolderDeleteProject>(
            projects, new { folderIds = ids }, tx).ToList();
        // Nothing was written, so the commit only ends the transaction and releases the range
        // locks taken by the tree query.
        tx.Commit();
        return new DocFolderDeletePreview(deletable, referenced, blockingProjects, ids);
    }

    /// <summary>
    /// Runs on the caller's open connection and transaction. An empty id list returns before any
    /// query runs.
    /// </summary>
    internal static void DeleteDocumentsCascade(
        IDbConnection conn, IDbTransaction tx, ICollection<int> deletedIds)
    {
        if (deletedIds.Count == 0)
        {
            return;
        }
        // File ids are gathered first because the revision rows that hold them are deleted next.
        // UNION removes duplicates, so a file used as both main and alternate file appears once.
        List<int> fileIds = conn.Query<int>(@"
            SELECT ID_DOC_FILE FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds AND ID_DOC_FILE IS NOT NULL
            UNION SELECT ID_FILE_ALT FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds AND ID_FILE_ALT IS NOT NULL
            UNION SELECT ID_DOC_TAGS FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds AND ID_DOC_TAGS IS NOT NULL",
            new { deletedIds }, tx).ToList();
        // The batch clears dependents before their parents: distribution lists, distributions,
        // verifications, notification rows filtered by KORD_APP = 12, revisions, tags, and finally
        // the documents.
        conn.Execute(@"
            DELETE FROM DOC_LISTE_DISTRIBUZIONE WHERE ID_DISTRIBUZIONE IN (
              SELECT DS.ID_DISTRIBUZIONE FROM DOC_DISTRIBUZIONE DS
              INNER JOIN DOC_REVISIONI R ON R.ID_REVISIONE=DS.ID_REVISIONE
              WHERE R.ID_DOCUMENTO IN @deletedIds);
            DELETE FROM DOC_DISTRIBUZIONE WHERE ID_REVISIONE IN (
              SELECT ID_REVISIONE FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds);
            DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE IN (
              SELECT ID_REVISIONE FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds);
            -- NTF_STATUS -> NTF_RECIPIENTS is FK-enforced, so clear the status rows FIRST or the recipients
            -- delete violates the constraint.
            DELETE FROM NTF_STATUS WHERE ID_RECIPIENT IN (
              SELECT ID_RECIPIENT FROM NTF_RECIPIENTS WHERE KORD_APP=12 AND MAIN_ID IN @deletedIds);
            DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=12 AND MAIN_ID IN @deletedIds;
            DELETE FROM DOC_REVISIONI WHERE ID_DOCUMENTO IN @deletedIds;
            DELETE FROM DOC_TAGS WHERE ID_DOCUMENTO IN @deletedIds;
            DELETE FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO IN @deletedIds;",
            new { deletedIds }, tx);
        // This runs after the revisions are gone, so the revision check only sees other documents.
        // For example, a file shared with a document that is not being deleted survives.
        if (fileIds.Count != 0)
        {
            // Files are removed only when nothing else still references them.
            conn.Execute(@"
                DELETE FROM DOC_FILES WHERE ID_DOC_FILE IN @fileIds
                  AND NOT EXISTS (SELECT 1 FROM DOC_REVISIONI R
                        WHERE R.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE OR R.ID_FILE_ALT=DOC_FILES.ID_DOC_FILE
                           OR R.ID_DOC_TAGS=DOC_FILES.ID_DOC_FILE)
                  AND NOT EXISTS (SELECT 1 FROM DOC_SPREADSHEETS S WHERE S.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE)
                  AND NOT EXISTS (SELECT 1 FROM OTK_FILE_INFO O WHERE O.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE)
                  AND NOT EXISTS (SELECT 1 FROM MSG_ATTACHMENTS M WHERE M.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE)
                  AND NOT EXISTS (SELECT 1 FROM CRU_HISTORY_ATTACHMENTS C WHERE C.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE)
                  AND NOT EXISTS (SELECT 1 FROM NTF_EXTRA_EMAIL_ATTACHMENTS N WHERE N.ID_DOC_FILE=DOC_FILES.ID_DOC_FILE)",
                new { fileIds }, tx);
        }
    }

    /// <summary>
    /// The value is trimmed, so "Y " counts. A null or missing row means deletion is allowed. The
    /// read runs inside the given transaction.
    /// </summary>
    private static bool DeletionDisabled(IDbConnection conn, IDbTransaction tx) =>
        conn.ExecuteScalar<string?>(
            "SELECT TOP 1 IMPEDISCI_ELIMINAZIONE FROM DOC_PARAMETRI", transaction: tx)?.Trim() == "Y";

    /// <summary>
    /// Reads the TAB_PARAMETRI_1 flag, trimmed. Null or no row gives false. Only the connection is
    /// passed, with no transaction.
    /// </summary>
    private static bool TypeConfirmRequired(IDbConnection conn) =>
        conn.ExecuteScalar<string?>(
            "SELECT TOP 1 DELETION_CONFIRMATION FROM TAB_PARAMETRI_1")?.Trim() == "Y";

    /// <summary>Non-null when a document cannot be deleted: one of its revisions is
    /// extracted, or another module references it.</summary>
    private static DocDeleteStatus? TotalDeleteBlock(IDbConnection conn, IDbTransaction tx, int idDocumento)
    {
        // Only ID_UTENTE_ESTR > 0 counts, so null or 0 is ignored. This check runs first, so a
        // document that is both extracted and referenced reports Extracted.
        if (conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento AND ID_UTENTE_ESTR > 0",
            new { idDocumento }, transaction: tx) > 0)
        {
            return DocDeleteStatus.Extracted;
        }
        // Reuses FolderTreeDocumentLinks by replacing every DD.ID_DOCUMENTO with the parameter, so
        // the condition can be evaluated without a DOC_DOCUMENTI row alias.
        int referenced = conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN (" + FolderTreeDocumentLinks.Replace("DD.ID_DOCUMENTO", "@idDocumento") + @")
                        THEN 1 ELSE 0 END",
            new { idDocumento }, transaction: tx);
        return referenced == 1 ? DocDeleteStatus.Referenced : null;
    }

    /// <summary>Deletes only the DOC_DOCUMENTI header and its DOC_TAGS (no revision cascade).
    /// The document must have no revisions and be editable by the user.</summary>
    public DocDeleteResult DeleteDocumentHeader(int idDocumento, int userId, bool isAdmin)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);

        // The parameter check comes before any document read, so a disabled installation gets
        // Disabled even for an id that does not exist.
        if (DeletionDisabled(conn, tx))
        {
            tx.Rollback();
            return new DocDeleteResult(DocDeleteStatus.Disabled);
        }

        // The header row is locked until commit. The returned fields are only used to tell whether
        // the row exists.
        var doc = conn.QueryFirstOrDefault<ProprietaRow>(
            "SELECT ID_CARTELLA AS IdCartella, STATO AS Stato FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, transaction: tx);
        if (doc is null)
        {
            tx.Rollback();
            return new DocDeleteResult(DocDeleteStatus.NotFound);
        }
        // CanEditDocument runs on the same connection and transaction, so its reads share the
        // serializable locks.
        if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin))
        {
            tx.Rollback();
            return new DocDeleteResult(DocDeleteStatus.Forbidden);
        }
        // Any revision at all blocks this path. That is why only tags and the header need deleting
        // below.
        int revCount = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, transaction: tx);
        if (revCount > 0)
        {
            tx.Rollback();
            return new DocDeleteResult(DocDeleteStatus.HasRevisions);
        }
        // Tags are deleted before the header row, in the same transaction.
        conn.Execute("DELETE FROM DOC_TAGS WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, transaction: tx);
        conn.Execute("DELETE FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @idDocumento",
            new { idDocumento }, transaction: tx);
        tx.Commit();
        return new DocDeleteResult(DocDeleteStatus.Success);
    }
}
