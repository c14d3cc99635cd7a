/*
 * Creates document revisions, attaches main or alternate files to them, and deletes revisions or
 * their files, each method on its own connection inside one ReadCommitted transaction. Every
 * method first reads the rows it needs and checks permission and revision state, rolling back and
 * returning a status code at the first failed check. Only when every check passes does it write to
 * DOC_FILES and DOC_REVISIONI and commit. New file content is always zipped under an id drawn from
 * the DOCN_ID_FILE sequence, and file deletes remove a DOC_FILES row only when no revision still
 * points at it.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    /// <summary>
    /// Appends a revision numbered one past the document's highest revision. The file can come from
    /// nothing, an upload, another document, or the previous revision, depending on input.Origine.
    /// Returns the document and new revision ids on success.
    /// </summary>
    public DocCreateResult CreateRevision(DocCreateRevisioneInput input, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using IDbTransaction tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        // The folder id drives the permission lookup below, and the type id drives the storage
        // location and file-handling rules.
        var doc = cn.QueryFirstOrDefault<CreateRevDocRow>(
            @"SELECT ID_CARTELLA AS IdCartella, ID_TIPO_DOCUMENTO AS IdTipo FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @id",
            new { id = input.IdDocumento }, tx);
        if (doc == null)
        {
            tx.Rollback();
            return new DocCreateResult(DocCreateStatus.SourceNotFound);
        }

        // True when the document has no revisions yet. This lets a user with only edit rights
        // create the first revision.
        var senzaRev = cn.ExecuteScalar<int>(
            @"SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @d) THEN 0 ELSE 1 END",
            new { d = input.IdDocumento }, tx) == 1;

        // The query has no FROM, so it yields one row whenever it runs. The fallback only covers a
        // null result, which leaves both flags at their defaults.
        var perm = cn.QueryFirstOrDefault<CreateRevPermRow>(
            @"
            SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                     WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (R = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END AS BIT) AS CanEdit,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                     WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (REV = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END AS BIT) AS CanRev",
            new { id = doc.IdCartella, userId }, tx) ?? new CreateRevPermRow();
        var canEdit = isAdmin || perm.CanEdit;
        // Admins always pass. Other users need the revision right, or an edit right when no
        // revision exists yet. Example: a user with R='Y' only, on a document that already has a
        // revision, gets canEdit true, CanRev false and senzaRev false, so the call returns
        // Forbidden.
        if (!isAdmin && !perm.CanRev && !(senzaRev && canEdit))
        {
            tx.Rollback();
            return new DocCreateResult(DocCreateStatus.Forbidden);
        }

        var tipo = cn.QueryFirstOrDefault<CreateTipoRow>(
            @"
            SELECT DTD.ID_UBICAZIONE AS IdUbicazione, DTS.GESTIONE_FILE AS GestioneFile
            FROM DOC_TIPI_DOCUMENTO DTD
            LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTD.ID_TIPO_SUPPORTO = DTS.ID_TIPO_SUPPORTO
            WHERE DTD.ID_TIPO_DOCUMENTO = @t",
            new { t = doc.IdTipo }, tx);
        if (tipo == null)
        {
            tx.Rollback();
            return new DocCreateResult(DocCreateStatus.TipoNotFound);
        }

        // GestioneFile comes through a LEFT JOIN, so a type with no storage row reads as not
        // managing files.
        var gestioneFile = tipo.GestioneFile == "Y";

        var last = cn.QueryFirstOrDefault<CreateRevLastRow>(
            @"
            SELECT TOP 1 DR.NRO_REVISIONE AS Nro, ISNULL(DR.ID_DOC_FILE, 0) AS IdDocFile,
                   DR.ESTENSIONE_FILE AS Ext, DR.DATA_APPROVAZIONE AS DataApprovazione
            FROM DOC_REVISIONI DR WHERE DR.ID_DOCUMENTO = @id ORDER BY DR.NRO_REVISIONE DESC",
            new { id = input.IdDocumento }, tx);
        // A new revision is refused while the latest one still lacks an approval date. As a
        // result, at most one unapproved revision sits at the top of the sequence.
        if (last != null && !last.DataApprovazione.HasValue)
        {
            tx.Rollback();
            return new DocCreateResult(DocCreateStatus.ValidationError);
        }

        // With no revisions, last is null and numbering starts at -1 + 1 = 0. If the latest
        // revision is 4, the next one is 5.
        var nextNro = (last?.Nro ?? -1) + 1;

        byte[]? fileBytes = null;
        var ext = "";
        switch (input.Origine)
        {
            case DocRevisionOrigine.Normale:
                // A revision without a file is always allowed for types that don't manage files.
                // For file-managing types it needs ALLOW_REVISIONS_WITHOUT_FILE = 'Y' in
                // DOC_PARAMETRI.
                if (gestioneFile && cn.ExecuteScalar<string>(
                        "SELECT TOP 1 ALLOW_REVISIONS_WITHOUT_FILE FROM DOC_PARAMETRI", null, tx) != "Y")
                { tx.Rollback(); return new DocCreateResult(DocCreateStatus.ValidationError); }
                break;
            case DocRevisionOrigine.DaFile:
                // Copying from an upload only makes sense for file-managing types, and it needs an
                // actual file in the input.
                if (!gestioneFile || input.File == null)
                { tx.Rollback(); return new DocCreateResult(DocCreateStatus.NoSource); }
                fileBytes = input.File.Bytes;
                ext = input.File.Estensione ?? "";
                break;
            case DocRevisionOrigine.DaDoc:
                if (!gestioneFile || input.IdDocumentoSorgente == null)
                { tx.Rollback(); return new DocCreateResult(DocCreateStatus.NoSource); }
                // A source document the caller may not read is reported as SourceNotFound, the
                // same status as a missing one.
                if (!CanReadDocument(cn, tx, input.IdDocumentoSorgente.Value, userId, isAdmin))
                { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                {
                    // The INNER JOIN keeps only the source's revisions that have a file. The
                    // revision named first by V_DOC_REVISIONI_VALIDE sorts ahead. Otherwise the
                    // highest-numbered revision with a file wins.
                    var src = cn.QueryFirstOrDefault<CreateSourceFileRow>(@"
                    SELECT TOP 1 R.ESTENSIONE_FILE AS Estensione, F.DOCUMENT AS Document, F.IS_COMPRESSED AS IsCompressed
                    FROM DOC_REVISIONI R INNER JOIN DOC_FILES F ON F.ID_DOC_FILE = R.ID_DOC_FILE
                    WHERE R.ID_DOCUMENTO = @idDoc
                    ORDER BY CASE WHEN R.ID_REVISIONE = (SELECT TOP 1 ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDoc)
                                  THEN 0 ELSE 1 END, R.NRO_REVISIONE DESC",
                        new { idDoc = input.IdDocumentoSorgente.Value }, tx);
                    if (src == null || src.Document == null)
                    { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                    // Stored content flagged compressed is unzipped to raw bytes, because it is
                    // zipped again below under the new file id.
                    fileBytes = src.IsCompressed == "Y" ? DocZip.Unzip(src.Document) : src.Document;
                    ext = src.Estensione ?? "";
                }
                break;
            case DocRevisionOrigine.DaPrecedente:
                // An IdDocFile of 0 is the ISNULL placeholder for a previous revision without a
                // file, so there is nothing to copy.
                if (!gestioneFile || last == null || last.IdDocFile == 0)
                { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                {
                    var src = cn.QueryFirstOrDefault<CreateSourceFileRow>(
                        "SELECT TOP 1 F.DOCUMENT AS Document, F.IS_COMPRESSED AS IsCompressed FROM DOC_FILES F WHERE F.ID_DOC_FILE = @idFile",
                        new { idFile = last.IdDocFile }, tx);
                    if (src == null || src.Document == null)
                    { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                    fileBytes = src.IsCompressed == "Y" ? DocZip.Unzip(src.Document) : src.Document;
                    // The extension comes from the previous revision row, since the query above
                    // reads only content and compression from DOC_FILES.
                    ext = last.Ext ?? "";
                }
                break;
        }

        // When no bytes were gathered (the Normale path), the revision is stored with a null file
        // id and a null extension.
        int? idFile = null;
        string? estensione = null;
        if (fileBytes != null)
        {
            // The id is drawn before zipping because DocZip.Zip takes both the id and the
            // extension. The new row is then marked IS_COMPRESSED 'Y', with FILE_SIZE holding the
            // raw length.
            var newFileId = Sequences.NextId(cn, tx, "DOCN_ID_FILE");
            var stored = DocZip.Zip(fileBytes, newFileId, ext);
            cn.Execute(
                "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
                new { idFile = newFileId, zip = stored, size = fileBytes.Length }, tx);
            idFile = newFileId;
            estensione = ext;
        }

        // The first revision (number 0) and later ones use different note templates. "<REV>"
        // becomes the two-digit number, so revision 3 gives "03". If the parameter is null, the
        // note stays null.
        string? noteRev =
            cn.ExecuteScalar<string>(
                nextNro > 0
                    ? "SELECT TOP 1 DEFAULT_TEXT_REVISION_NOTE_NEXT_REVISIONS FROM DOC_PARAMETRI"
                    : "SELECT TOP 1 DEFAULT_TEXT_REVISION_NOTE_FIRST_REVISION FROM DOC_PARAMETRI", null, tx)
              ?.Replace("<REV>", nextNro.ToString("00"));

        var newRevId = Sequences.NextId(cn, tx, "DOCN_ID_REVISIONE");
        // The last-modifier user is set only when a file was attached. The CASE in the insert then
        // stamps DATA_ULTIMA_MOD, or leaves it null otherwise.
        int? ultMod = idFile.HasValue ? userId : null;
        // A null type location defaults to 1. Approver and approval date start null, which blocks
        // the next CreateRevision until this revision is approved.
        cn.Execute(@"
            INSERT INTO DOC_REVISIONI
              (ID_REVISIONE, ID_DOCUMENTO, NRO_REVISIONE, ID_UBICAZIONE, MULT_VER, ID_DOC_FILE, ESTENSIONE_FILE,
               ID_REDATTORE, DATA_CREAZIONE, NOTE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD, ID_APPROVATORE, DATA_APPROVAZIONE)
            VALUES
              (@idRev, @idDoc, @nro, @ubicazione, 'N', @idFile, @ext, @userId, GETDATE(), @noteRev, @ultMod,
               CASE WHEN @ultMod IS NULL THEN NULL ELSE GETDATE() END, NULL, NULL)",
            new
            {
                idRev = newRevId, idDoc = input.IdDocumento, nro = nextNro,
                ubicazione = tipo.IdUbicazione ?? 1, idFile, ext = estensione,
                userId, noteRev, ultMod
            }, tx);

        tx.Commit();
        return new DocCreateResult(DocCreateStatus.Success, input.IdDocumento, newRevId);
    }

    /// <summary>
    /// Attaches a main file to an existing revision that has none. It requires a file-managing
    /// type, no approval and no verifications yet.
    /// </summary>
    public DocCreateResult InsertRevisionFile(int idRevisione, DocCreateFileSource file, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        // One query gathers the owning document and folder, the current file, the approval date,
        // the storage flag and the count of verification rows.
        var row = cn.QueryFirstOrDefault<InsertFileRow>(@"
            SELECT DR.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
                   ISNULL(DR.ID_DOC_FILE, 0) AS IdDocFile, DR.DATA_APPROVAZIONE AS DataApprovazione,
                   DTS.GESTIONE_FILE AS GestioneFile,
                   (SELECT COUNT(*) FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE = DR.ID_REVISIONE) AS Verifiche
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
              LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
            WHERE DR.ID_REVISIONE = @idRev", new { idRev = idRevisione }, tx);
        if (row == null) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
        // Any one of R, REV or M on the folder is enough for a non-admin.
        if (!(isAdmin || cn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (R = 'Y' OR REV = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
            new { id = row.IdCartella, userId }, tx) == 1))
        { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }
        // Rejected if the type doesn't manage files, a file is already attached, the revision is
        // approved, or at least one verification exists.
        if (row.GestioneFile != "Y" || row.IdDocFile != 0 ||
            row.DataApprovazione.HasValue || row.Verifiche > 0)
        { tx.Rollback(); return new DocCreateResult(DocCreateStatus.ValidationError); }

        var newFileId = Sequences.NextId(cn, tx, "DOCN_ID_FILE");
        var ext = file.Estensione ?? "";
        var stored = DocZip.Zip(file.Bytes, newFileId, ext);
        cn.Execute(
            "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
            new { idFile = newFileId, zip = stored, size = file.Bytes.Length }, tx);
        cn.Execute(@"UPDATE DOC_REVISIONI SET ID_DOC_FILE = @idFile, ESTENSIONE_FILE = @ext,
                          ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
                       WHERE ID_REVISIONE = @idRev",
            new { idFile = newFileId, ext, userId, idRev = idRevisione }, tx);

        tx.Commit();
        return new DocCreateResult(DocCreateStatus.Success, row.IdDocumento, idRevisione);
    }

    /// <summary>
    /// Removes a revision with its verifications and, if no other revision uses it, its main file.
    /// Further rules come from RevisionDeleteGate, called here without the file and parameter
    /// requirements.
    /// </summary>
    public DocRevisionDeleteStatus DeleteRevision(int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        var row = LoadRevisionForDelete(cn, tx, idRevisione);
        if (row == null) { tx.Rollback(); return DocRevisionDeleteStatus.NotFound; }

        var gate = RevisionDeleteGate(cn, tx, idRevisione, row, userId, isAdmin,
            needFile: false, needParam: false);
        // Any status other than Success from the gate is returned as is after the rollback.
        if (gate != DocRevisionDeleteStatus.Success) { tx.Rollback(); return gate; }

        // Verification rows for the revision are deleted before the revision itself, so none are
        // left pointing at a removed revision.
        cn.Execute("DELETE FROM DOC_VERIFICHE WHERE ID_REVISIONE = @r", new { r = idRevisione }, tx);
        cn.Execute("DELETE FROM DOC_REVISIONI WHERE ID_REVISIONE = @r", new { r = idRevisione }, tx);
        // This runs after the revision row is gone, so NOT EXISTS no longer counts it. The file is
        // kept if another revision still references it as its main file.
        if (row.IdDocFile > 0)
            cn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @f
                AND NOT EXISTS (SELECT 1 FROM DOC_REVISIONI WHERE ID_DOC_FILE = @f)",
                new { f = row.IdDocFile }, tx);

        tx.Commit();
        return DocRevisionDeleteStatus.Success;
    }

    /// <summary>
    /// Detaches the main file from a revision. The gate is called with both its file and parameter
    /// requirements on.
    /// </summary>
    public DocRevisionDeleteStatus DeleteRevisionFile(int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        var row = LoadRevisionForDelete(cn, tx, idRevisione);
        if (row == null) { tx.Rollback(); return DocRevisionDeleteStatus.NotFound; }

        var gate = RevisionDeleteGate(cn, tx, idRevisione, row, userId, isAdmin,
            needFile: true, needParam: true);
        if (gate != DocRevisionDeleteStatus.Success) { tx.Rollback(); return gate; }

        // Along with the file, the extraction fields (user, date, computer) are cleared, and the
        // modifier is stamped.
        cn.Execute(@"UPDATE DOC_REVISIONI SET ID_DOC_FILE = NULL, ESTENSIONE_FILE = NULL,
                          ID_UTENTE_ESTR = NULL, DATA_ESTRAZIONE = NULL, COMPUTER_NAME = NULL,
                          ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
                       WHERE ID_REVISIONE = @r", new { userId, r = idRevisione }, tx);
        // The UPDATE must come first. Otherwise this revision would still reference the file and
        // NOT EXISTS would keep the row.
        cn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @f
                AND NOT EXISTS (SELECT 1 FROM DOC_REVISIONI WHERE ID_DOC_FILE = @f)",
            new { f = row.IdDocFile }, tx);

        tx.Commit();
        return DocRevisionDeleteStatus.Success;
    }

    /// <summary>
    /// Attaches an alternate file (ID_FILE_ALT) to a revision. Needs approval rights unless admin,
    /// derived state 3, no checkout and no existing alternate file.
    /// </summary>
    public DocCreateResult InsertRevisionPublicFile(int idRevisione, DocCreateFileSource file, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        // PublicFileRowSql is shared with DeleteRevisionPublicFile. It takes userId so it can
        // return the caller's CanApprova flag.
        var row = cn.QueryFirstOrDefault<PublicFileRow>(PublicFileRowSql, new { idRev = idRevisione, userId }, tx);
        if (row == null) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
        if (!isAdmin && !row.CanApprova) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }

        // The state comes from verifier roles when UseRolesMultiVer is set, otherwise from the
        // configured verification count. Only state 3 is accepted.
        var stato = row.UseRolesMultiVer
            ? RevisioneStato.DeriveWithRoles(row.HasDataCreazione, row.CountVerifiche, row.ExpectedVerifiers, row.CompletedExpectedVerifiers, row.HasDataApprovazione)
            : RevisioneStato.Derive(row.HasDataCreazione, row.CountVerifiche, row.NroVerifiche, row.HasDataApprovazione);
        if (row.GestioneFile != "Y" || stato != 3 ||
            row.CheckedOut || row.IdFileAlt != 0)
        { tx.Rollback(); return new DocCreateResult(DocCreateStatus.ValidationError); }

        var newFileId = Sequences.NextId(cn, tx, "DOCN_ID_FILE");
        var ext = file.Estensione ?? "";
        var stored = DocZip.Zip(file.Bytes, newFileId, ext);
        cn.Execute(
            "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
            new { idFile = newFileId, zip = stored, size = file.Bytes.Length }, tx);
        cn.Execute(@"UPDATE DOC_REVISIONI SET ID_FILE_ALT = @idFile, ESTENSIONE_FILE_ALT = @ext,
                          ID_UTENTE_FILE_ALT = @userId, DATA_INS_FILE_ALT = GETDATE()
                       WHERE ID_REVISIONE = @idRev",
            new { idFile = newFileId, ext, userId, idRev = idRevisione }, tx);

        tx.Commit();
        return new DocCreateResult(DocCreateStatus.Success, row.IdDocumento, idRevisione);
    }

    /// <summary>
    /// Removes a revision's alternate file. Checks run in a fixed order and the first one that
    /// fails decides the returned status.
    /// </summary>
    public DocRevisionDeleteStatus DeleteRevisionPublicFile(int idRevisione, int userId, bool isAdmin)
    {
        using IDbConnection cn = _db.Create();
        cn.Open();
        using var tx = cn.BeginTransaction(IsolationLevel.ReadCommitted);

        var row = cn.QueryFirstOrDefault<PublicFileRow>(PublicFileRowSql, new { idRev = idRevisione, userId }, tx);
        if (row == null) { tx.Rollback(); return DocRevisionDeleteStatus.NotFound; }
        if (!isAdmin && !row.CanApprova) { tx.Rollback(); return DocRevisionDeleteStatus.Forbidden; }

        if (row.IdFileAlt == 0) { tx.Rollback(); return DocRevisionDeleteStatus.HasNoFile; }
        var statoDel = row.UseRolesMultiVer
            ? RevisioneStato.DeriveWithRoles(row.HasDataCreazione, row.CountVerifiche, row.ExpectedVerifiers, row.CompletedExpectedVerifiers, row.HasDataApprovazione)
            : RevisioneStato.Derive(row.HasDataCreazione, row.CountVerifiche, row.NroVerifiche, row.HasDataApprovazione);
        if (statoDel != 3) { tx.Rollback(); return DocRevisionDeleteStatus.WrongState; }
        if (row.CheckedOut) { tx.Rollback(); return DocRevisionDeleteStatus.Extracted; }

        // A checklist row in MAN_PRG_MATERIALI_CHKLIST with IDKORD 12 referencing this revision
        // blocks the removal.
        if (cn.ExecuteScalar<int>(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM MAN_PRG_MATERIALI_CHKLIST WHERE IDKORD = 12 AND IDMODULE = @r) THEN 1 ELSE 0 END",
                new { r = idRevisione }, tx) == 1) { tx.Rollback(); return DocRevisionDeleteStatus.InCheckList; }
        // A link from any of the nine module document tables to this revision returns Linked and
        // leaves the file in place.
        if (cn.ExecuteScalar<int>(@"
            SELECT CASE WHEN
              EXISTS (SELECT 1 FROM ART_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM CES_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM CIS_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM EVA_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM FUN_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM GCF_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM MAN_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM PER_DOCUMENTI WHERE ID_REVISIONE = @r) OR
              EXISTS (SELECT 1 FROM PRG_DOCUMENTI WHERE ID_REVISIONE = @r)
            THEN 1 ELSE 0 END", new { r = idRevisione }, tx) == 1)
        { tx.Rollback(); return DocRevisionDeleteStatus.Linked; }

        // The id is saved because the UPDATE below clears ID_FILE_ALT on the row it came from.
        var fileId = row.IdFileAlt;
        cn.Execute(@"UPDATE DOC_REVISIONI SET ID_FILE_ALT = NULL, ESTENSIONE_FILE_ALT = NULL,
                          ID_UTENTE_FILE_ALT = NULL, DATA_INS_FILE_ALT = NULL
                       WHERE ID_REVISIONE = @r", new { r = idRevisione }, tx);
        // Unlike the main-file deletes, this also checks ID_FILE_ALT, so the row survives if any
        // revision still uses it as either a main or an alternate file.
        cn.Execute(@"DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @f
                AND NOT EXISTS (SELECT 1 FROM DOC_REVISIONI WHERE ID_DOC_FILE = @f OR ID_FILE_ALT = @f)",
            new { f = fileId }, tx);

        tx.Commit();
        return DocRevisionDeleteStatus.Success;
    }
}
