/*
 * Creates an archive document inside one database transaction. It validates the description,
 * checks that the folder exists and that a non-admin user holds the needed permission flags, and
 * resolves the document type either from the input or from the file extension. It then enforces
 * the code rules and inserts the file, the document, its first revision, an optional verification
 * record and an optional notification message. Every failed check rolls back and returns a status
 * instead of throwing. The optional inTransaction callback gets the new ids on the same connection
 * and transaction just before commit, so its writes commit or roll back together with the
 * document.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Documenti.Archivio;

public sealed partial class DocArchivioRepository
{
    // ── Create ──
    public DocCreateResult CreateDocument(DocCreateInput input, int userId, bool isAdmin,
        Action<IDbConnection, IDbTransaction, DocCreatedIds>? inTransaction = null)
    {
        // A null or whitespace-only description becomes empty and is rejected before any
        // connection is opened.
        var descrizione = (input.Descrizione ?? "").Trim();
        if (descrizione.Length == 0) return new DocCreateResult(DocCreateStatus.ValidationError);

        // These two content sources may be switched off later when the resolved type does not
        // manage files.
        var hasFile = input.File != null;
        var fromSource = input.IdDocumentoSorgente != null;
        using var conn = _db.Create();
        conn.Open();
        // Every query and insert below shares this ReadCommitted transaction, and each early
        // return rolls it back explicitly before the using disposes it.
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);

        int idCartella = input.IdCartella;
        // The folder is checked before any permission, so a missing folder reports FolderNotFound
        // rather than Forbidden.
        if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_CARTELLE WHERE ID_CARTELLA = @id",
                new { id = idCartella }, tx) == 0)
        { tx.Rollback(); return new DocCreateResult(DocCreateStatus.FolderNotFound); }

        if (!isAdmin)
        {
            // The base insert right requires a DOC_PERMESSI row on this folder with M or INS set;
            // admins skip every permission check in this method.
            var can = conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId
                  AND (M = 'Y' OR INS = 'Y')) THEN 1 ELSE 0 END",
                new { id = idCartella, userId }, tx) == 1;
            if (!can) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }
        }

        if (input.RequireImportRoles && !isAdmin)
        {
            // GAP-5: import richiede M o (INS+REV+ruolo che serve)
            var approveRequired = conn.ExecuteScalar<string>(
                "SELECT TOP 1 RUOLO_APPROVA_RICHIESTO FROM DOC_PARAMETRI", transaction: tx) == "Y";
            // When RUOLO_APPROVA_RICHIESTO is 'Y', INS and REV must come with both V and A;
            // otherwise R is enough. Example: a row with INS, REV and R passes when
            // approveRequired is 0 but fails when it is 1 unless V and A are also 'Y'. M passes in
            // both cases.
            var ok = conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                    WHERE ID_CARTELLA=@id AND ID_UTENTE=@userId
                      AND (M='Y' OR (INS='Y' AND REV='Y'
                        AND ((@approveRequired=0 AND R='Y')
                          OR (V='Y' AND A='Y'))))) THEN 1 ELSE 0 END",
                new { id = idCartella, userId, approveRequired = approveRequired ? 1 : 0 }, tx) == 1;
            if (!ok) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }
        }

        // Approving needs A or M; because of the else, a request with both Approva and Verifica
        // checks only the approval right.
        if (input.Approva && !isAdmin)
        {
            var can = conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                    WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (A = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
                new { id = idCartella, userId }, tx) == 1;
            if (!can) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }
        }
        else if (input.Verifica && !isAdmin)
        {
            var can = conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                    WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (V = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
                new { id = idCartella, userId }, tx) == 1;
            if (!can) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden); }
        }

        int idTipoDocumento = input.IdTipoDocumento;
        // A non-positive type id means the type is derived, first from the file extension and then
        // from the default in DOC_PARAMETRI; without a file there is nothing to derive from.
        if (idTipoDocumento <= 0)
        {
            if (!hasFile) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.TipoNotFound); }
            // The extension is normalised before matching, so ".PDF" becomes "pdf" and is compared
            // with LOWER(ESTENSIONE).
            var ext = (input.File!.Estensione ?? "").TrimStart('.').ToLowerInvariant();
            // If no extension row matches and the default is null, the coalescing yields 0, which
            // the next check rejects.
            idTipoDocumento = conn.QueryFirstOrDefault<int?>(
                "SELECT TOP 1 ID_TIPO_DOCUMENTO FROM DOC_TIPI_FILE WHERE LOWER(ESTENSIONE) = @fileExt AND ID_TIPO_DOCUMENTO > 0",
                new { fileExt = ext }, tx)
                ?? conn.ExecuteScalar<int?>("SELECT TOP 1 ID_TIPO_DOC_DEFAULT FROM DOC_PARAMETRI", transaction: tx) ?? 0;
            if (idTipoDocumento <= 0) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.TipoNotFound); }
        }

        // The LEFT JOIN keeps the type even without a support row; GestioneFile is then null,
        // which the check below treats the same as any value other than "Y".
        var tipo = conn.QueryFirstOrDefault<CreateTipoRow>(@"
            SELECT DTD.MODELLO AS Modello, DTD.ID_UBICAZIONE AS IdUbicazione,
                   DTD.CODICE_OBBLIGATORIO AS CodiceObbligatorio, DTD.DUPLICAZIONE_CODICE AS DuplicazioneCodice,
                   DTD.CODICE_PREFISSO AS CodicePrefisso, DTD.ID_TIPO_SUPPORTO AS IdTipoSupporto,
                   DTS.GESTIONE_FILE AS GestioneFile
            FROM DOC_TIPI_DOCUMENTO DTD
            LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTD.ID_TIPO_SUPPORTO = DTS.ID_TIPO_SUPPORTO
            WHERE DTD.ID_TIPO_DOCUMENTO = @t", new { t = idTipoDocumento }, tx);
        if (tipo == null) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.TipoNotFound); }

        // For types whose support does not manage files, an uploaded file and a source document
        // are both dropped without error; for file-managing types, supplying both is rejected as
        // NoSource.
        if (tipo.GestioneFile != "Y") { hasFile = false; fromSource = false; }
        else if (hasFile && fromSource) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.NoSource); }

        string? codice = string.IsNullOrWhiteSpace(input.Codice) ? null : input.Codice.Trim();
        // The type's code prefix becomes the default code only when the type was derived, not when
        // the caller passed an explicit IdTipoDocumento.
        if (input.IdTipoDocumento <= 0 && codice == null && !string.IsNullOrWhiteSpace(tipo.CodicePrefisso))
            codice = tipo.CodicePrefisso.Trim();
        // This runs after the prefix default, so a derived prefix can satisfy a mandatory code.
        if (tipo.CodiceObbligatorio == "Y" && string.IsNullOrWhiteSpace(codice))
        { tx.Rollback(); return new DocCreateResult(DocCreateStatus.CodeRequired); }

        // Unicità codice documento
        if (codice != null && tipo.CodiceObbligatorio == "Y" && tipo.DuplicazioneCodice == "N")
        {
            // Duplicates are searched across all folders among documents in state 'A', and the
            // conflicting folder's description is returned so the caller can report where the
            // duplicate lives.
            var conflict = conn.QueryFirstOrDefault<string>(@"
                SELECT TOP 1 DC.DESCR_CARTELLA FROM DOC_DOCUMENTI DD INNER JOIN DOC_CARTELLE DC ON DC.ID_CARTELLA = DD.ID_CARTELLA
                WHERE DD.COD_DOCUMENTO = @cod AND DD.STATO = 'A'", new { cod = codice }, tx);
            if (conflict != null)
            { tx.Rollback(); return new DocCreateResult(DocCreateStatus.DuplicateCode, DuplicateFolder: conflict); }
        }

        // File / revisione source (revisione valida, altrimenti la più alta).
        int? idDocFile = null;
        // These stay null when no content is stored, and the revision insert then writes a null
        // file id and extension.
        byte[]? fileData = null;
        string? ext2 = null;
        if (hasFile || fromSource)
        {
            byte[] rawBytes; string estSorg;
            if (hasFile) { rawBytes = input.File!.Bytes; estSorg = input.File.Estensione ?? ""; }
            else
            {
                // A source the user cannot read reports SourceNotFound, the same status as a
                // source with no stored file.
                if (!CanReadDocument(conn, tx, input.IdDocumentoSorgente!.Value, userId, isAdmin)) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                // The revision listed in V_DOC_REVISIONI_VALIDE sorts first; otherwise the highest
                // NRO_REVISIONE wins, so a valid revision is preferred even when newer ones exist.
                var src = conn.QueryFirstOrDefault<CreateSourceFileRow>(@"
                    SELECT TOP 1 R.ESTENSIONE_FILE AS Estensione, F.DOCUMENT AS Document, F.IS_COMPRESSED AS IsCompressed
                    FROM DOC_REVISIONI R INNER JOIN DOC_FILES F ON F.ID_DOC_FILE = R.ID_DOC_FILE
                    WHERE R.ID_DOCUMENTO = @idDoc
                    ORDER BY
                      CASE WHEN R.ID_REVISIONE = (SELECT TOP 1 ID_REVISIONE FROM V_DOC_REVISIONI_VALIDE WHERE ID_DOCUMENTO = @idDoc)
                           THEN 0 ELSE 1 END,
                      R.NRO_REVISIONE DESC",
                    new { idDoc = input.IdDocumentoSorgente!.Value }, tx);
                if (src == null || src.Document == null) { tx.Rollback(); return new DocCreateResult(DocCreateStatus.SourceNotFound); }
                // Source content may be stored compressed, so it is unzipped first and both paths
                // reach the zip step below with raw bytes.
                rawBytes = src.IsCompressed == "Y" ? DocZip.Unzip(src.Document) : src.Document;
                estSorg = src.Estensione ?? "";
            }
            var idFile = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
            // Content is always stored compressed under a fresh file id, while FILE_SIZE records
            // the uncompressed length.
            var zip = DocZip.Zip(rawBytes, idFile, estSorg);
            conn.Execute("INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
                new { idFile, zip, size = rawBytes.Length }, tx);
            idDocFile = idFile; fileData = zip; ext2 = estSorg;
        }

        var idDoc = Sequences.NextId(conn, tx, "DOCN_ID_DOCUMENTO");
        // The document is inserted in state 'A', and MODELLO becomes "N" when the type has no
        // model.
        conn.Execute(@"
            INSERT INTO DOC_DOCUMENTI
              (ID_DOCUMENTO, ID_CARTELLA, ID_TIPO_DOCUMENTO, STATO, COD_DOCUMENTO, DESCR_DOCUMENTO, MODELLO, NOTE,
               ID_UTENTE_INS, DATA_INSERIMENTO)
            VALUES
              (@idDoc, @folder, @idTipo, 'A', @cod, @descr, @modello, @note, @userId, GETDATE())",
            new
            {
                idDoc, folder = input.IdCartella, idTipo = idTipoDocumento, cod = codice, descr = descrizione,
                modello = string.IsNullOrEmpty(tipo.Modello) ? "N" : tipo.Modello!,
                note = input.ContenutoSintetico, userId,
            }, tx);

        // Negative revision numbers are clamped to 0, and any <REV> placeholder in the notes
        // becomes the two-digit number, so 3 gives "03".
        var nroRev = input.NroRevisione < 0 ? 0 : input.NroRevisione;
        var note = input.NoteRevisione?.Replace("<REV>", nroRev.ToString("00"));
        var idRev = Sequences.NextId(conn, tx, "DOCN_ID_REVISIONE");
        // The last-modified user and date are set only when a file was stored; the SQL CASE
        // follows ultMod being null.
        int? ultMod = idDocFile != null ? userId : null;
        // ID_UBICAZIONE falls back to 1 when the type has none, and the approver and approval date
        // are filled only when Approva is set.
        conn.Execute(@"
            INSERT INTO DOC_REVISIONI
              (ID_REVISIONE, ID_DOCUMENTO, NRO_REVISIONE, ID_UBICAZIONE, MULT_VER, ID_DOC_FILE, ESTENSIONE_FILE,
               ID_REDATTORE, DATA_CREAZIONE, NOTE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD, ID_APPROVATORE, DATA_APPROVAZIONE)
            VALUES
              (@idRev, @idDoc, @nro, @ubicazione, 'N', @idFile, @ext, @userId, GETDATE(), @noteRev, @ultMod,
               CASE WHEN @ultMod IS NULL THEN NULL ELSE GETDATE() END,
               @approvatore, CASE WHEN @approva = 1 THEN GETDATE() ELSE NULL END)",
            new
            {
                idRev, idDoc, nro = nroRev, ubicazione = tipo.IdUbicazione ?? 1,
                idFile = idDocFile, ext = ext2,
                userId, noteRev = note, ultMod,
                approvatore = input.Approva ? userId : (int?)null, approva = input.Approva ? 1 : 0,
            }, tx);

        // Record di verifica automatica se il caller chiede di verificare o di approvare.
        if (input.Verifica || input.Approva)
        {
            // Approva alone also writes this row, so an approved revision is recorded as verified
            // by the creating user too.
            var idVer = Sequences.NextId(conn, tx, "DOCN_ID_VERIFICA");
            conn.Execute(@"
                INSERT INTO DOC_VERIFICHE (ID_VERIFICA, ID_REVISIONE, ID_VERIFICATORE, DATA_VERIFICA, NOTE)
                VALUES (@idVer, @idRev, @userId, GETDATE(), '')",
                new { idVer, idRev, userId }, tx);
        }

        // Notifica facoltativa al verificatore/approvatore, nella stessa transazione.
        if (input.InviaMessaggio)
        {
            // Recipients hold the flag for the next step: users with D for approved documents, A
            // for verified ones and V otherwise. The column letter comes only from these three
            // literals.
            string flussoCol = input.Approva ? "D" : input.Verifica ? "A" : "V";
            var dest = conn.Query<int>(
                "SELECT ID_UTENTE FROM DOC_PERMESSI WHERE ID_CARTELLA = @folder AND " + flussoCol + " = 'Y'",
                new { folder = input.IdCartella }, tx).ToList();
            // No message is created when no user on the folder holds the chosen flag.
            if (dest.Count > 0)
            {
                // The folder path falls back to an empty string when the function returns null.
                var percorso = conn.ExecuteScalar<string>("SELECT dbo.sf_CreaPathCartella(@folder)",
                    new { folder = input.IdCartella }, tx) ?? "";
                var revT = nroRev.ToString("00");
                var oggetto = input.Approva
                    ? $"Nuovo documento approvato: {codice} - {descrizione} (rev. {revT})"
                    : input.Verifica
                        ? $"Documento da approvare: {codice} - {descrizione} (rev. {revT})"
                        : $"Documento da verificare: {codice} - {descrizione} (rev. {revT})";
                var testo = (input.Approva
                    ? "È stato inserito e approvato un nuovo documento."
                    : input.Verifica
                        ? "È stato inserito un nuovo documento verificato che richiede la tua approvazione."
                        : "È stato inserito un nuovo documento che richiede la tua verifica.")
                    + "\r\n\r\n" + $"Cartella: {percorso}\r\nCodice: {codice}\r\nDescrizione: {descrizione}\r\nRevisione: {revT}";

                // One message row is written with one recipient row per user, and ID_FILE_DOC is 0
                // when no file was stored.
                var idMsg = Sequences.NextId(conn, tx, "MSGN_ID_MESSAGGIO");
                    conn.Execute(@"
                    INSERT INTO MSG_MESSAGGI (ID_MESSAGGIO, OGGETTO, TESTO, ID_UTENTE, DATA_MESSAGGIO, ELIMINATO,
                                              RICHIEDI_CONFERMA, ID_FILE_DOC, ID_ORIGINE_DOC)
                    VALUES (@idMsg, @oggetto, @testo, @userId, GETDATE(), 'N', 'N', @idFile, 0)",
                    new { idMsg, oggetto, testo, userId, idFile = idDocFile ?? 0 }, tx);
                foreach (var uid in dest)
                    conn.Execute(@"
                        INSERT INTO MSG_DESTINATARI (ID_MESSAGGIO, ID_UTENTE, ELIMINATO, NOTIFICATO, LETTO, APERTO)
                        VALUES (@idMsg, @uid, 'N', 'N', 'N', 'N')",
                        new { idMsg, uid }, tx);

                // The link row ties the message to the new revision id.
                var idLink = Sequences.NextId(conn, tx, "MSGN_ID_MSG_LINK");
                conn.Execute(@"INSERT INTO MSG_LINK (ID_LINK, ID_MESSAGIO, KORD_APP, ID_ITEM) VALUES (@idLink, @idMsg, 12, @idRev)",
                    new { idLink, idMsg, idRev }, tx);
            }
        }

        // The distribution draft is built only on approval, runs inside the same transaction and
        // is returned to the caller with the result.
        DocDistribuzioneEmailDraft? distribuzione = input.Approva
            ? CreateAutomaticDistribution(conn, tx, idRev, userId)
            : null;

        // The callback runs after all inserts and before commit; an exception from it skips the
        // commit and leaves the transaction uncommitted.
        inTransaction?.Invoke(conn, tx, new DocCreatedIds(idDoc, idRev, idDocFile));

        tx.Commit();
        // The file id reaches only the callback, not this result.
        return new DocCreateResult(DocCreateStatus.Success, idDoc, idRev, EmailDraft: distribuzione);
    }
}
