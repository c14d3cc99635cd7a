/*
 * Repository methods that distribute a folder's documents to employees, list who received a
 * revision and with what access history, and find and load revision files for download, copying,
 * export and the OnlyOffice editor. File lookup works in two steps: a query chosen by
 * OnlyOfficeFileKind maps a revision and the caller's rights flags to a file id, then a second
 * query reads that file's blob, which is unzipped when its compressed flag is "Y". Methods that
 * take a document id first pick its valid revision, falling back to its highest revision id, and
 * then hand off to the revision-level methods. The export methods call DownloadDocumentoFile once
 * per document and skip documents that yield nothing. File names are built from the description or
 * code, cleaned by SafeFileName and completed by EnsureExtension.
 */
using System.Data;
using Dapper;
using Syrilio.Documenti.OnlyOffice;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Runs the distribution procedure once per distinct positive employee id, all inside one
    /// serializable transaction with the folder row locked, and returns the status, the recipient
    /// count and the document count. Example: IdDipendenti [3, 3, 0, 7] becomes [3, 7], so the
    /// procedure runs twice and the result is Success with 2 recipients.
    /// </summary>
    public DocDistribRapidaResult DistribuzioneRapida(
        int idCartella, DocDistribRapidaInput input, int userId, bool isAdmin)
    {
        // Admin-only, numeric results only.
        if (!isAdmin)
            return new(DocDistribRapidaStatus.Forbidden, 0, 0);

        // A null list is treated as empty, and ids of zero or below are dropped. Duplicates are
        // removed so each employee gets the procedure only once.
        var ids = (input.IdDipendenti ?? new List<int>()).Where(d => d > 0).Distinct().ToList();
        // This check runs before any connection is opened, so an empty selection does no database
        // work.
        if (ids.Count == 0)
            return new(DocDistribRapidaStatus.NoRecipients, 0, 0);

        using var cn = _db.Create();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        // Dapper opens closed connections on its own only for plain queries.
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.Serializable);

        // The folder must exist; it stays locked for the rest of the transaction.
        var okCartella = cn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK) WHERE ID_CARTELLA = @idCartella",
            new { idCartella }, tx) > 0;
        // A count of 0 means the folder id does not exist. The transaction is rolled back before
        // the NotFound result is returned.
        if (!okCartella)
        {
            tx.Rollback();
            return new(DocDistribRapidaStatus.NotFound, 0, 0);
        }

        var allFolders = YN(input.IncludiSottocartelle);

        // Each call passes the same folder, distributor and subfolder flag, and only the employee
        // changes. If any call throws, Commit is never reached and disposing the uncommitted
        // transaction discards every earlier call.
        foreach (var idDip in ids)
            cn.Execute(
                "EXEC sp_DistribuisciDocumentiDiUnaCartella @ID_CARTELLA, @ID_UTENTE_DISTRIBUTORE, @ID_DIPENDENTE, @ALLFOLDERS",
                new
                {
                    ID_CARTELLA = idCartella, ID_UTENTE_DISTRIBUTORE = userId, ID_DIPENDENTE = idDip, ALLFOLDERS = allFolders
                }, tx);

        // Read the post-distribution count inside the same transaction as the distribution: reading it
        // after Commit() in the caller would race with concurrent creation of another document in the folder.
        var numDistribuiti = cn.ExecuteScalar<int>(
            DistribRapidaDocCountSql(input.IncludiSottocartelle), new { idCartella }, tx);

        tx.Commit();
        // ids.Count is the number of distinct employees requested, not the number of procedure
        // calls that actually distributed something.
        return new(DocDistribRapidaStatus.Success, ids.Count, numDistribuiti);
    }

    /// <summary>
    /// The CTE ranks list rows per revision, employee, account, contact and distribution type,
    /// newest distribution first. The inner join on rn = 1 then keeps only the latest list row for
    /// each recipient key, which also drops distributions that have no list row despite the earlier
    /// LEFT JOIN. First and last access come from MIN and MAX over the document log for the
    /// revision's file, which is ID_FILE_ALT, else ID_DOC_TAGS, else ID_DOC_FILE. Scope lists are
    /// filled only when the parameter table enables scope-based visibility and are empty strings
    /// otherwise. A revision without an approval date yields an empty list.
    /// </summary>
    public List<DocDistribuitoItem> DistribuitaRevisione(int idRevisione)
    {
        using var cn = _db.Create();
        return cn.Query<DocDistribuitoItem>(
            """
        ;WITH LastDistribution AS (
          SELECT DLD.ID_DISTRIBUZIONE, DLD.ID_DIPENDENTE, DZ.ID_REVISIONE, DLD.ID_LISTA,
                 ROW_NUMBER() OVER (
                   PARTITION BY DZ.ID_REVISIONE, DLD.ID_DIPENDENTE, DLD.ID_CONTO,
                                DLD.ID_CONTATTO, DLD.TIPO_DISTRIBUZIONE
                   ORDER BY DZ.DATA_DISTRIBUZIONE DESC) AS rn
          FROM DOC_LISTE_DISTRIBUZIONE DLD
            INNER JOIN DOC_DISTRIBUZIONE DZ ON DZ.ID_DISTRIBUZIONE = DLD.ID_DISTRIBUZIONE
        )
        SELECT DD.ID_DOCUMENTO AS IdDocumento, dbo.sf_CreaPathCartella(DD.ID_CARTELLA) AS Percorso,
               DD.COD_DOCUMENTO AS Codice, DD.DESCR_DOCUMENTO AS Descrizione,
               DTD.DESCR_TIPO_DOCUMENTO AS TipoDocumento, DD.STATO AS Stato,
               DR.NRO_REVISIONE AS NroRevisione, DR.DATA_APPROVAZIONE AS DataApprovazione,
               DR.DATA_VALIDITA AS DataValidita, VUD.DESCR_DIPENDENTE AS Dipendente,
               NR.DESCR_REPARTO AS Reparto,
               CASE WHEN EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE ENABLE_SCOPE_BASED_USER_VISIBILITY='Y')
                    THEN dbo.sf_GetAmbitiList(VUD.ID_UTENTE) ELSE '' END AS AmbitiDipendente,
               GA.RAGIONE_SOCIALE AS ClienteFornitore,
               SDL.ACCESS_DATE AS DataUltimoAccesso, SDL2.FIRST_ACCESS_DATE AS DataPrimoAccesso,
               DDI.DATA_DISTRIBUZIONE AS DataDistribuzione, NU.DESCR_UTENTE AS Distributore,
               CASE WHEN EXISTS (SELECT 1 FROM TAB_PARAMETRI_1 WHERE ENABLE_SCOPE_BASED_USER_VISIBILITY='Y')
                    THEN dbo.sf_GetAmbitiList(NU.ID_UTENTE) ELSE '' END AS AmbitiDistribuitoDa,
               DLD.NRO_COPIE AS NroCopie, DLD.NOTE AS Note,
               DLD.TIPO_DISTRIBUZIONE AS TipoDistribuzione,
               CAST(CASE WHEN VUD.ATTIVO = 'Y' THEN 1 ELSE 0 END AS BIT) AS DestinatarioAttivo
        FROM DOC_DOCUMENTI DD
          INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
          INNER JOIN DOC_REVISIONI DR ON DR.ID_DOCUMENTO = DD.ID_DOCUMENTO
          INNER JOIN DOC_DISTRIBUZIONE DDI ON DDI.ID_REVISIONE = DR.ID_REVISIONE
          INNER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DDI.ID_DISTRIBUTORE
          LEFT JOIN DOC_LISTE_DISTRIBUZIONE DLD ON DLD.ID_DISTRIBUZIONE = DDI.ID_DISTRIBUZIONE
          LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DLD.ID_DIPENDENTE
          LEFT JOIN NGT_UTENTI NU1 ON NU1.ID_UTENTE = VUD.ID_UTENTE
          LEFT JOIN NGT_REPARTI NR ON NR.ID_REPARTO = NU1.ID_REPARTO
          LEFT JOIN GCF_ANAGRAFICA GA ON GA.ID_CONTO = DLD.ID_CONTO
          LEFT JOIN (
            SELECT ID_FILE, ID_UTENTE, MAX(ACCESS_DATE) AS ACCESS_DATE
            FROM SW9_DOCUMENT_LOG GROUP BY ID_FILE, ID_UTENTE
          ) SDL ON SDL.ID_FILE = ISNULL(ISNULL(DR.ID_FILE_ALT, DR.ID_DOC_TAGS), DR.ID_DOC_FILE)
               AND SDL.ID_UTENTE = VUD.ID_UTENTE
          LEFT JOIN (
            SELECT ID_FILE, ID_UTENTE, MIN(ACCESS_DATE) AS FIRST_ACCESS_DATE
            FROM SW9_DOCUMENT_LOG GROUP BY ID_FILE, ID_UTENTE
          ) SDL2 ON SDL2.ID_FILE = ISNULL(ISNULL(DR.ID_FILE_ALT, DR.ID_DOC_TAGS), DR.ID_DOC_FILE)
                AND SDL2.ID_UTENTE = VUD.ID_UTENTE
          INNER JOIN LastDistribution LD ON LD.ID_LISTA = DLD.ID_LISTA AND LD.rn = 1
        WHERE (DR.DATA_APPROVAZIONE IS NOT NULL) AND (DR.ID_REVISIONE = @idRevisione)
        ORDER BY DD.COD_DOCUMENTO, DDI.DATA_DISTRIBUZIONE DESC
        """,
            new { idRevisione }).ToList();
    }

    /// <summary>
    /// Both recipient queries run on one connection with the same parameters. isAdmin is sent as 1
    /// or 0 so the SQL can compare it as a number.
    /// </summary>
    public DocDistribDestinatari Destinatari(int idDistribuzione, int userId, bool isAdmin)
    {
        using var cn = _db.Create();
        var p = new { idDistribuzione, userId, isAdmin = isAdmin ? 1 : 0 };
        var dipendenti = cn.Query<DocDistribInterno>(ListeDistribInternoSql, p).ToList();
        var esterni = cn.Query<DocDistribEsterno>(ListeDistribEsternoSql, p).ToList();
        return new DocDistribDestinatari(dipendenti, esterni);
    }

    public DocMail Mail(int idDocumento, int userId, bool isAdmin)
    {
        using var cn = _db.Create();
        // When no flags row is returned, flags is null and is passed to DocMail as is. The
        // recipient list can be empty.
        var flags = cn.QueryFirstOrDefault<DocMailFlags>(MailFlagsSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 });
        var recipients = cn.Query<DocMailRecipient>(MailRecipientsSql,
            new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
        return new DocMail(flags, recipients);
    }

    /// <summary>
    /// Returns null when the resolve query gives no row, a null or non-positive file id, or a blob
    /// with no content. preferPublic is 1 only for the Public kind.
    /// </summary>
    public DocFileBlob? DownloadRevisioneFile(
        int idRevisione, int userId, bool isAdmin, bool canOpenObsolete,
        OnlyOfficeFileKind kind = OnlyOfficeFileKind.Good)
    {
        using var cn = _db.Create();
        var row = cn.QueryFirstOrDefault<RevisioneFileRow>(RevisionFileSql(kind),
            new
            {
                preferPublic = kind == OnlyOfficeFileKind.Public ? 1 : 0,
                idRevisione,
                userId,
                isAdmin = isAdmin ? 1 : 0,
                canOpenObsolete = canOpenObsolete ? 1 : 0
            });
        // A missing row and a missing file id both give null, so the caller cannot tell them
        // apart.
        if (row?.IdFile is null || row.IdFile <= 0) return null;

        var blob = cn.QueryFirstOrDefault<RevisioneFileBlobRow>(RevisioneFileBlobSql,
            new { idFile = row.IdFile.Value });
        if (blob?.Document == null) return null;

        var content = blob.Document;
        // The flag is trimmed and compared case-insensitively, so "y " counts as compressed. A
        // null flag leaves the bytes as stored.
        if (string.Equals(blob.IsCompressed?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            content = DocZip.Unzip(content);

        // Append the stored extension only when the name does not already carry it.
        var ext = (row.Estensione ?? "").Trim();
        // The name comes from the description, then the code, then "documento" plus the revision
        // id. For example, revision 42 with both fields blank gives "documento42".
        var name = !string.IsNullOrWhiteSpace(row.DescrDocumento) ? row.DescrDocumento!
            : !string.IsNullOrWhiteSpace(row.CodDocumento) ? row.CodDocumento!
            : "documento" + idRevisione;
        // The fallback is passed again because a name made only of dots or spaces cleans to empty.
        // Example: description "Piano: A" with extension "pdf" becomes "Piano- A.pdf".
        var fileName = EnsureExtension(SafeFileName(name, "documento" + idRevisione), ext);
        return new DocFileBlob(content, fileName);
    }

    /// <summary>Appends <paramref name="ext"/> unless the name already ends with it; a trailing
    /// known file extension is replaced.</summary>
    private static string EnsureExtension(string name, string ext)
    {
        // Leading dots are stripped, so ".pdf" and "pdf" behave the same. An empty extension
        // leaves the name untouched.
        ext = ext.TrimStart('.');
        if (ext.Length == 0) return name;
        if (name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) return name;
        var dot = name.LastIndexOf('.');
        // dot > 0 leaves names that start with a dot alone. Only a suffix found in KnownFileExts
        // is replaced: if that set holds "docx", "Report.docx" with "pdf" gives "Report.pdf",
        // otherwise it gives "Report.docx.pdf".
        if (dot > 0 && KnownFileExts.Contains(name[(dot + 1)..])) name = name[..dot];
        return name + "." + ext;
    }

    /// <summary>
    /// Replaces path separators, the characters : * ? " &lt; &gt; | and control characters with
    /// '-', then trims whitespace and trailing dots and spaces. Example: "a/b?." becomes "a-b-.",
    /// then "a-b-". A name like "..." ends up empty and returns the fallback.
    /// </summary>
    private static string SafeFileName(string raw, string fallback)
    {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
            sb.Append(c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' || char.IsControl(c)
                ? '-' : c);
        var cleaned = sb.ToString().Trim().TrimEnd('.', ' ');
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    public DocFileBlob? DownloadDocumentoFile(int idDocumento, int userId, bool isAdmin, bool canOpenObsolete)
    {
        int? idRevisione;
        using (var cn = _db.Create())
        {
            // A valid revision from V_DOC_REVISIONI_VALIDE is preferred, otherwise the highest
            // ID_REVISIONE of the document is used. The result is null only when the document has
            // no revisions.
            idRevisione = cn.ExecuteScalar<int?>(
                """
                SELECT COALESCE(
                      (SELECT ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDocumento),
                      (SELECT MAX(ID_REVISIONE) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento))
                """, new { idDocumento });
        }
        // The lookup connection is already disposed here, and DownloadRevisioneFile opens its own
        // connection.
        return idRevisione is null ? null
            : DownloadRevisioneFile(idRevisione.Value, userId, isAdmin, canOpenObsolete);
    }

    /// <summary>Source file for copying a document. Without <paramref name="fromModello"/> the current
    /// (or latest) revision's file is used; with it the valid revision must be a "modello", a revision
    /// that already has an alternate file yields <see cref="DocCopySourceStatus.FilePubblico"/>,
    /// otherwise the revision's own file is read.</summary>
    public DocCopySource ResolveCopySource(int idDocumento, int userId, bool isAdmin,
        bool canOpenObsolete, bool fromModello)
    {
        int? idRevisione;
        OnlyOfficeFileKind kind;

        using (var cn = _db.Create())
        {
            if (!fromModello)
            {
                // This is the same revision choice as DownloadDocumentoFile, read with the default
                // Good kind.
                idRevisione = cn.ExecuteScalar<int?>(
                    """
                    SELECT COALESCE(
                          (SELECT ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDocumento),
                          (SELECT MAX(ID_REVISIONE) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento))
                    """, new { idDocumento });
                kind = OnlyOfficeFileKind.Good;
            }
            else
            {
                // Only the valid revision is considered here, and there is no fallback to the
                // latest one. No row gives NessunaRevisioneValida.
                var validRevision = cn.QueryFirstOrDefault<ModelloRevisionRow>(
                    """
                    SELECT V.ID_REVISIONE AS IdRevisione, V.MODELLO AS Modello, DR.ID_FILE_ALT AS IdFileAlt
                    FROM V_DOC_REVISIONI_VALIDE V
                      INNER JOIN DOC_REVISIONI DR ON DR.ID_REVISIONE = V.ID_REVISIONE
                    WHERE V.ID_DOCUMENTO = @idDocumento
                    """, new { idDocumento });
                if (validRevision == null) return new DocCopySource(DocCopySourceStatus.NessunaRevisioneValida, null);
                // The modello flag is trimmed and compared case-insensitively. Anything other than
                // "Y", including null, gives NonModello.
                if (!string.Equals(validRevision.Modello?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                    return new DocCopySource(DocCopySourceStatus.NonModello, null);
                // An alternate file is already recorded for this revision.
                if (validRevision.IdFileAlt is > 0)
                    return new DocCopySource(DocCopySourceStatus.FilePubblico, null);
                idRevisione = validRevision.IdRevisione;
                // Main reads the template's own file (OnlyOfficeEditFileSql in RevisionFileSql).
                kind = OnlyOfficeFileKind.Main;
            }
        } // the first connection is closed before the file is read

        // This can only be reached in the plain branch, when the document has no revisions at all.
        if (idRevisione is null)
            return new DocCopySource(DocCopySourceStatus.NessunFile, null);
        using var cn2 = _db.Create();

        var row = cn2.QueryFirstOrDefault<RevisioneFileRow>(RevisionFileSql(kind),
            new
            {
                preferPublic = kind == OnlyOfficeFileKind.Public ? 1 : 0,
                idRevisione,
                userId,
                isAdmin = isAdmin ? 1 : 0,
                canOpenObsolete = canOpenObsolete ? 1 : 0
            });
        // Unlike the download path, a missing file gives a NessunFile status instead of null.
        if (row?.IdFile is null || row.IdFile <= 0)
            return new DocCopySource(DocCopySourceStatus.NessunFile, null);

        var blob = cn2.QueryFirstOrDefault<RevisioneFileBlobRow>(RevisioneFileBlobSql,
            new { idFile = row.IdFile.Value });
        if (blob?.Document == null)
            return new DocCopySource(DocCopySourceStatus.NessunFile, null);

        var content = blob.Document;
        if (string.Equals(blob.IsCompressed?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            content = DocZip.Unzip(content);

        // Here the extension is given a leading dot, unlike the download path, where
        // EnsureExtension strips it. An empty extension stays empty.
        var ext = (row.Estensione ?? "").Trim();
        if (ext.Length > 0 && !ext.StartsWith('.'))
            ext = "." + ext;

        // The name is returned raw, without SafeFileName or an extension. It is null when both the
        // description and the code are null.
        return new DocCopySource(DocCopySourceStatus.Ok, content, ext,
            row.DescrDocumento ?? row.CodDocumento);
    }

    // Exports the files of all documents in the folder; each document goes through the usual
    // per-document authorization of the download.
    public (string? NomeCartella, List<DocFileBlob> Files) ExportFolderFiles(
        int idCartella, int userId, bool isAdmin, bool canOpenObsolete)
    {
        // Access is granted to admins or to a DOC_PERMESSI row for this exact folder and user. A
        // denied caller gets a null name and an empty list.
        string? cartella;
        List<int> ids;
        using (var cn = _db.Create())
        {
            // Admin, or a direct DOC_PERMESSI row granting L or M on the folder.
            var ok = isAdmin || cn.ExecuteScalar<int>(
                """
                SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP
                      WHERE DP.ID_CARTELLA = @idCartella AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y'))
                    THEN 1 ELSE 0 END
                """, new { idCartella, userId }) == 1;
            if (!ok)
                return (null, new List<DocFileBlob>());
            // The name is null when the folder row does not exist, and the document query then
            // also returns nothing.
            cartella = cn.ExecuteScalar<string?>(
                "SELECT DESCR_CARTELLA FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella",
                new { idCartella });
            // Ids are read in code order, which sets the order of the files, and the connection
            // closes before the downloads start. Each later DownloadDocumentoFile call opens its
            // own connection.
            ids = cn.Query<int>(
                "SELECT ID_DOCUMENTO FROM DOC_DOCUMENTI WHERE ID_CARTELLA = @idCartella ORDER BY COD_DOCUMENTO",
                new { idCartella }).ToList();
        }

        // Passing the folder check does not bypass the per-document check. Documents that give
        // null are silently left out, and names are not deduplicated.
        var files = new List<DocFileBlob>();
        foreach (var id in ids)
        {
            var blob = DownloadDocumentoFile(id, userId, isAdmin, canOpenObsolete);
            if (blob is not null)
                files.Add(blob);
        }
        return (cartella, files);
    }

    // Exports a selection of documents (at most 1000). The per-document rights check happens inside
    // DownloadDocumentoFile; documents that cannot be read are skipped.
    public List<DocFileBlob> ExportSelectedDocumentFiles(
        IEnumerable<int> idDocumenti, int userId, bool isAdmin, bool canOpenObsolete)
    {
        var files = new List<DocFileBlob>();
        // Ids are filtered to positive values and deduplicated, then the first 1000 in input order
        // are kept. Any ids beyond that are ignored without notice.
        foreach (var id in idDocumenti.Where(x => x > 0).Distinct().Take(1000))
        {
            var blob = DownloadDocumentoFile(id, userId, isAdmin, canOpenObsolete);
            if (blob is not null)
                files.Add(blob);
        }
        return files;
    }

    /// <summary>
    /// Main maps to the edit query and Public to the alternate-file query. Good and any other value
    /// use the default resolve query.
    /// </summary>
    private static string RevisionFileSql(OnlyOfficeFileKind kind) =>
        kind switch
        {
            OnlyOfficeFileKind.Main => OnlyOfficeEditFileSql,
            OnlyOfficeFileKind.Public => OnlyOfficeAltFileSql,
            _ => RevisioneFileResolveSql
        };

    public Syrilio.Documenti.OnlyOffice.OnlyOfficeFileInfo? ResolveOnlyOfficeFile(
        int idDocumento, int userId, bool isAdmin, bool canOpenObsolete, bool edit)
    {
        int? idRevisione;
        using (var cn = _db.Create())
        {
            // This is the same revision choice as DownloadDocumentoFile. edit selects Main,
            // otherwise Good, and this path never asks for Public.
            idRevisione = cn.ExecuteScalar<int?>(
                """
                SELECT COALESCE(
                      (SELECT ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDocumento),
                      (SELECT MAX(ID_REVISIONE) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @idDocumento))
                """, new { idDocumento });
        }

        return idRevisione is null ? null
            : ResolveOnlyOfficeFileForRevision(idRevisione.Value, userId, isAdmin, canOpenObsolete,
                edit ? OnlyOfficeFileKind.Main : OnlyOfficeFileKind.Good);
    }

    /// <summary>Resolves the file of a revision for OnlyOffice; <see cref="OnlyOfficeFileKind"/> selects
    /// the main file, the alternate file or the default file of the revision.</summary>
    public Syrilio.Documenti.OnlyOffice.OnlyOfficeFileInfo? ResolveOnlyOfficeFileForRevision(
        int idRevisione, int userId, bool isAdmin, bool canOpenObsolete, OnlyOfficeFileKind kind)
    {
        using (var cn = _db.Create())
        {
            var row = cn.QueryFirstOrDefault<RevisioneFileRow>(RevisionFileSql(kind),
                new
                {
                    preferPublic = kind == OnlyOfficeFileKind.Public ? 1 : 0,
                    idRevisione,
                    userId,
                    isAdmin = isAdmin ? 1 : 0,
                    canOpenObsolete = canOpenObsolete ? 1 : 0
                });
            // A null result here means there is no usable file, with the same meaning as in the
            // download.
            if (row?.IdFile is null || row.IdFile <= 0) return null;

            var meta = cn.QueryFirstOrDefault<OnlyOfficeMetaRow>(OnlyOfficeFileMetaSql,
                new { idFile = row.IdFile.Value });
            var isCompressed = string.Equals(meta?.IsCompressed?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            // The size defaults to 0 when the metadata row is missing, and compression defaults to
            // false.
            var fileSize = meta?.FileSize ?? 0;

            // Same naming as the download; the document key changes whenever the file or its size changes.
            var ext = (row.Estensione?.Trim() ?? "").TrimStart('.');
            var name = !string.IsNullOrWhiteSpace(row.DescrDocumento) ? row.DescrDocumento!
                : !string.IsNullOrWhiteSpace(row.CodDocumento) ? row.CodDocumento!
                : "documento" + idRevisione;
            name = EnsureExtension(SafeFileName(name, "documento" + idRevisione), ext);

            // Example key: revision 12, file 345, size 2048 gives "12:345:2048".
            return new Syrilio.Documenti.OnlyOffice.OnlyOfficeFileInfo(
                row.IdFile.Value, ext, name, isCompressed, $"{idRevisione}:{row.IdFile.Value}:{fileSize}");
        }
    }

    /// <summary>Loads the bytes of a stored file (decompressed if needed) for the OnlyOffice file
    /// controller. Rights were checked when the file was resolved.</summary>
    public Syrilio.Documenti.OnlyOffice.OnlyOfficeFileBytes? LoadOnlyOfficeFileBytes(int fileId, string? extension)
    {
        // The blob is read by file id alone, with no user or rights parameters.
        using var cn = _db.Create();
        var blob = cn.QueryFirstOrDefault<RevisioneFileBlobRow>(RevisioneFileBlobSql, new { idFile = fileId });
        if (blob?.Document == null) return null;

        var isCompressed = string.Equals(blob.IsCompressed?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        // The bytes come back decompressed, but the returned flag still tells whether they were
        // stored compressed.
        var content = isCompressed ? DocZip.Unzip(blob.Document) : blob.Document;
        var ext = (extension ?? "").TrimStart('.');
        // Example: file 345 with extension ".docx" gives "345.docx". With no extension it gives
        // just "345".
        var tempFileName = ext.Length > 0 ? $"{fileId}.{ext}" : fileId.ToString();
        return new Syrilio.Documenti.OnlyOffice.OnlyOfficeFileBytes(content, tempFileName, isCompressed);
    }

    /// <summary>Loads the substitution data of a revision on its own connection.</summary>
    public DocSubstitutionData LoadSubstitutionData(int idRevisione)
    {
        using var cn = _db.Create();
        // The connection is opened here and passed with a null transaction. It is disposed when
        // this method returns, so the returned data must not depend on it staying open.
        cn.Open();
        return DocSubstitutionLoader.Load(cn, null, idRevisione);
    }
}
