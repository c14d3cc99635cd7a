/*
 * Handles revision and document edits in the archive. It gates revision deletion, renumbers a
 * revision and rewrites its notes, saves revision notes and tag sets with a version check, creates
 * or pastes document headers, and answers read and link queries. Each mutating public method opens
 * its own connection and transaction. It runs its gates in a fixed order, rolls back and returns a
 * status at the first one that fails, and otherwise writes and commits. LoadRevisionForDelete and
 * RevisionDeleteGate work on a caller's connection and transaction instead, and the row the first
 * returns is the row the second expects. The version reads pair with the saves, which check the
 * version again before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;

namespace Syrilio.Documenti.Archivio
{
    public sealed partial class DocArchivioRepository
    {
// RevisionDeleteRow (the revision context read inside the transaction) stands in DocArchivioRepository.Rows.cs.
        private RevisionDeleteRow LoadRevisionForDelete(
            System.Data.IDbConnection conn,
            System.Data.IDbTransaction tx,
            int idRevisione)
        {
            // Returns the default when no revision matches. Because of the inner join, a revision
            // whose document row is missing also returns nothing. ISNULL maps a missing file or
            // extracting user to 0, so callers test for 0 rather than null. Verifiche counts the
            // verification rows of the revision.
            return conn.QueryFirstOrDefault<RevisionDeleteRow>(@"
            SELECT DR.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella,
                   ISNULL(DR.ID_DOC_FILE, 0) AS IdDocFile, ISNULL(DR.ID_UTENTE_ESTR, 0) AS IdUtenteEstr,
                   DR.DATA_APPROVAZIONE AS DataApprovazione,
                   (SELECT COUNT(*) FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE = DR.ID_REVISIONE) AS Verifiche
            FROM DOC_REVISIONI DR INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
            WHERE DR.ID_REVISIONE = @r",
                new { r = idRevisione }, tx);
        }

        // Ordine di controllo: permesso → verifiche/approvazione → file →
        // parametro → checklist → link.
        private DocRevisionDeleteStatus RevisionDeleteGate(
            System.Data.IDbConnection conn,
            System.Data.IDbTransaction tx,
            int idRevisione,
            RevisionDeleteRow r,
            int userId,
            bool isAdmin,
            bool needFile,
            bool needParam)
        {
            // Admins skip the query; anyone else needs R, REV or M on the revision's folder. The
            // method reads r.IdCartella without a null check, so a caller must test the
            // LoadRevisionForDelete result before calling it.
            bool allowed = isAdmin
                || conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (R = 'Y' OR REV = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
                                new { id = r.IdCartella, userId }, tx) == 1;
            if (!allowed)
                return DocRevisionDeleteStatus.Forbidden;
            // A verification or an approval date means the revision is no longer in drafting. This
            // test comes before the file tests, so a verified revision with no file reports
            // NotInRedazione and not HasNoFile.
            if (r.Verifiche > 0 || r.DataApprovazione.HasValue)
                return DocRevisionDeleteStatus.NotInRedazione;
            // The file requirement applies only when needFile is set, and a file id of 0 (a NULL
            // mapped by ISNULL) counts as no file.
            if (needFile)
            {
                if (r.IdDocFile == 0)
                    return DocRevisionDeleteStatus.HasNoFile;
            }
            if (needParam)
            {
                // Reads one row of DOC_PARAMETRI with no ORDER BY. An empty table or a NULL column
                // yields null, which is not "Y" and is rejected. The C# comparison is
                // case-sensitive, so "y" is rejected too.
                string allowWithoutFile = conn.ExecuteScalar<string>(
                    "SELECT TOP 1 ALLOW_REVISIONS_WITHOUT_FILE FROM DOC_PARAMETRI", null, tx);
                if (allowWithoutFile != "Y")
                    return DocRevisionDeleteStatus.RevisionWithoutFileNotAllowed;
            }
            // Rejects the revision when its id appears as IDMODULE in a checklist row with IDKORD
            // 12.
            if (conn.ExecuteScalar<int>(
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM MAN_PRG_MATERIALI_CHKLIST WHERE IDKORD = 12 AND IDMODULE = @r) THEN 1 ELSE 0 END",
                    new { r = idRevisione }, tx) == 1)
                return DocRevisionDeleteStatus.InCheckList;
            // Checks all nine module link tables in a single round trip, and a reference in any
            // one of them blocks the deletion.
            if (conn.ExecuteScalar<int>(@"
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
                return DocRevisionDeleteStatus.Linked;
            // Success only means every gate passed. Nothing is deleted here.
            return DocRevisionDeleteStatus.Success;
        }

        /// <summary>Modifica del solo numero di revisione (docModRevNum.asp).
        /// Non tocca alcun file su disco: rinumera solo il record e aggiorna nelle
        /// note i riferimenti "Revisione N:"/"Rev N:" al nuovo numero. La modifica
        /// avviene in una transazione con commit finale.
        ///
        /// 1. Se la revisione non e' modificabile si restituisce la specifica, senza
        ///    modificare: NotInRedazione se ha verifiche o approvazione, Extracted se
        ///    il file e' estratto, Forbidden per il permesso.
        /// 2. Il nuovo numero deve essere &gt;= 0 e almeno pari al massimo delle
        ///    altre revisioni del documento + 1.</summary>
        public DocRevisionRenumberStatus ChangeRevisionNumber(int idRevisione, int newNro, int userId, bool isAdmin)
        {
            // A negative number is rejected before any connection is opened.
            if (newNro < 0)
                return DocRevisionRenumberStatus.InvalidNumber;

            using (var conn = _db.Create())
            {
                conn.Open();
                // One transaction spans the gates, the maximum lookup and the update, and each
                // early return rolls it back before returning.
                using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // One query loads the revision state together with the user's permission flags
                    // on the folder. The inner joins make a revision with a missing document or
                    // document type count as NotFound. The LEFT JOIN leaves GestioneFile at 0 when
                    // the support type is missing.
                    var r = conn.QueryFirstOrDefault<RenumberRow>(@"
            SELECT DR.ID_DOCUMENTO AS IdDocumento, DD.ID_CARTELLA AS IdCartella, DR.NRO_REVISIONE AS Nro,
                   ISNULL(DR.ID_UTENTE_ESTR, 0) AS IdUtenteEstr, DR.DATA_APPROVAZIONE AS DataApprovazione, DR.NOTE AS Note,
                   (SELECT COUNT(*) FROM DOC_VERIFICHE V WHERE V.ID_REVISIONE = DR.ID_REVISIONE) AS Verifiche,
                   CAST(CASE WHEN ISNULL(DR.ID_DOC_FILE,0) > 0 THEN 1 ELSE 0 END AS BIT) AS HasFile,
                   CAST(CASE WHEN DTS.GESTIONE_FILE = 'Y' THEN 1 ELSE 0 END AS BIT) AS GestioneFile,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                         AND DP.ID_UTENTE = @userId AND DP.M='Y') THEN 1 ELSE 0 END AS BIT) AS IsAdminCartella,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                         AND DP.ID_UTENTE = @userId AND (DP.V='Y' OR DP.M='Y')) THEN 1 ELSE 0 END AS BIT) AS CanVerifica,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                         AND DP.ID_UTENTE = @userId AND (DP.R='Y' OR DP.M='Y')) THEN 1 ELSE 0 END AS BIT) AS CanEdit,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI DP WHERE DP.ID_CARTELLA = DD.ID_CARTELLA
                         AND DP.ID_UTENTE = @userId AND (DP.REV='Y' OR DP.M='Y')) THEN 1 ELSE 0 END AS BIT) AS CanRev
            FROM DOC_REVISIONI DR
              INNER JOIN DOC_DOCUMENTI DD ON DD.ID_DOCUMENTO = DR.ID_DOCUMENTO
              INNER JOIN DOC_TIPI_DOCUMENTO DTD ON DTD.ID_TIPO_DOCUMENTO = DD.ID_TIPO_DOCUMENTO
              LEFT JOIN DOC_TIPI_SUPPORTO DTS ON DTS.ID_TIPO_SUPPORTO = DTD.ID_TIPO_SUPPORTO
            WHERE DR.ID_REVISIONE = @r",
                        new { r = idRevisione, userId }, tx);
                    if (r == null)
                    {
                        tx.Rollback();
                        return DocRevisionRenumberStatus.NotFound;
                    }

                    // Gate di redazione: il primo che non passa produce la specifica
                    // e annulla la transazione.
                    if (r.Verifiche > 0 || r.DataApprovazione.HasValue)
                    {
                        tx.Rollback();
                        return DocRevisionRenumberStatus.NotInRedazione;
                    }
                    // Extraction blocks renumbering only when the revision has a file. An
                    // extracting user recorded on a revision without a file is ignored.
                    if (r.HasFile && r.IdUtenteEstr > 0)
                    {
                        tx.Rollback();
                        return DocRevisionRenumberStatus.Extracted;
                    }

                    // Gate di scrittura: con file servono V o M sulla cartella e in piu'
                    // M o l'amministratore; senza file bastano R/REV (o M) se il tipo di
                    // supporto gestisce i file.
                    bool canEditFile = r.HasFile && r.CanVerifica && (r.IsAdminCartella || isAdmin);
                    // Example: a revision with no file, a user with only R and a support type with
                    // GestioneFile set passes. A revision with a file, where the user has V but
                    // not M and is not admin, is Forbidden. isAdmin helps only on the file path,
                    // and even there V or M is still needed.
                    bool canEditOnlyInTab = !r.HasFile && (r.CanEdit || r.CanRev) && r.GestioneFile;
                    if (!(canEditFile || canEditOnlyInTab))
                    {
                        tx.Rollback();
                        return DocRevisionRenumberStatus.Forbidden;
                    }

                    // Il nuovo numero deve essere almeno pari alla revisione piu' alta
                    // (esclusa quella in modifica) + 1; senza altre revisioni basta >= 0.
                    int? maxNro = conn.ExecuteScalar<int?>(
                        "SELECT MAX(NRO_REVISIONE) FROM DOC_REVISIONI WHERE ID_DOCUMENTO = @d AND ID_REVISIONE <> @r",
                        new { d = r.IdDocumento, r = idRevisione }, tx);
                    // Example: other revisions numbered 0, 1 and 3 give a MAX of 3, so
                    // expectedNext is 4. newNro 2 is rejected, while 4 or 7 is accepted. With no
                    // other revisions, MAX is NULL and any number from 0 up passes. A revision's
                    // unchanged number is rejected too when it is below expectedNext.
                    int expectedNext = maxNro.HasValue ? maxNro.Value + 1 : 0;
                    if (newNro < expectedNext)
                    {
                        tx.Rollback();
                        return DocRevisionRenumberStatus.InvalidNumber;
                    }

                    int old = r.Nro;
                    // When the number is unchanged, no UPDATE runs, so the notes and the
                    // last-modified user and date are left as they were. The transaction still
                    // commits and the method returns Success.
                    if (newNro != old)
                    {
                        // Aggiorna nelle note i riferimenti "Revisione N:"/"Rev N:"
                        // al nuovo numero, scritto su due cifre.
                        string noteFixed = ReplaceRevNumberInNote(r.Note, old, newNro);
                        conn.Execute(@"UPDATE DOC_REVISIONI SET NRO_REVISIONE = @newNro, NOTE = @note,
                              ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
                           WHERE ID_REVISIONE = @r",
                            new { newNro, note = noteFixed, userId, r = idRevisione }, tx);
                    }
                    tx.Commit();
                    return DocRevisionRenumberStatus.Success;
                }
            }
        }

        /// <summary>
        /// Null or empty notes come back unchanged. The pattern matches "Revisione" or "Rev" in any
        /// case, then whitespace, leading zeros, the old number, optional whitespace and a colon.
        /// The matched word and spacing are kept and the new number is written with at least two
        /// digits. Example: old 3, new 5 turns "rev 3: bozza" into "rev 05: bozza", and old 3, new
        /// 12 turns "Revisione 003 :" into "Revisione 12 :". "Rev 13:" is not touched, because the
        /// digits must be only zeros followed by the old number.
        /// </summary>
        internal static string ReplaceRevNumberInNote(string? note, int oldNro, int newNro)
        {
            if (string.IsNullOrEmpty(note))
                return note!;
            return System.Text.RegularExpressions.Regex.Replace(
                note!,
                $@"(Revisione|Rev)(\s+)0*{oldNro}(\s*):",
                m => $"{m.Groups[1].Value}{m.Groups[2].Value}{newNro:00}{m.Groups[3].Value}:",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // -------------------------------------------------------------
        // Note revisione (docModRevNota.asp): lettura + salvataggio con
        // gate di scrittura (permesso sul documento + non approvata).
        // -------------------------------------------------------------
        public DocRevisioneNota RevisioneNotaRead(int idRevisione)
        {
            // Returns the default when the revision does not exist. No permission check is made
            // here.
            using (var conn = _db.Create())
            {
                conn.Open();
                return conn.QueryFirstOrDefault<DocRevisioneNota>(
                    "SELECT NOTE AS Note FROM DOC_REVISIONI WHERE ID_REVISIONE = @r",
                    new { r = idRevisione });
            }
        }

        // Versione ottimistica delle note di revisione, ricontrollata al salvataggio.
        public string RevisioneNotaVersion(int idRevisione)
            => Syrilio.Common.DataVersion.Read(_db, RevisioneNotaVersionSql, new { r = idRevisione });

        /// <summary>
        /// Passes a null expected version, so the result's Version is always null on this path.
        /// </summary>
        public DocRevisioneNotaResult SaveRevisioneNota(int idRevisione, string note, int userId, bool isAdmin)
            => SaveRevisioneNota(idRevisione, note, userId, isAdmin, null);

        // Il controllo versione ottimistico completa la protezione pessimistica
        // gia' prevista (UPDLOCK/HOLDLOCK): se la nota e' stata letta prima che
        // un altro utente salvasse, il documento va ricaricato invece di
        // sovrascrivere cieco.
        public DocRevisioneNotaResult SaveRevisioneNota(int idRevisione, string note, int userId, bool isAdmin, string? expectedVersion)
        {
            using (var conn = _db.Create())
            {
                conn.Open();
                // The revision row is locked first. Permission, approval and the version check
                // then run against that locked state, and the UPDATE runs last in the same
                // transaction.
                using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    var row = conn.QueryFirstOrDefault<RevNotaRow>(@"SELECT ID_DOCUMENTO AS IdDocumento, DATA_APPROVAZIONE AS DataApprovazione FROM DOC_REVISIONI WITH (UPDLOCK, HOLDLOCK) WHERE ID_REVISIONE = @r", new { r = idRevisione }, tx);
                    if (row == null)
                    { tx.Rollback(); return new DocRevisioneNotaResult(DocRevisioneNotaStatus.NotFound); }
                    // Permission is resolved from the revision's document, not from the revision
                    // itself.
                    if (!CanEditDocument(conn, tx, row.IdDocumento, userId, isAdmin))
                    { tx.Rollback(); return new DocRevisioneNotaResult(DocRevisioneNotaStatus.Forbidden); }
                    // Approved revisions keep their notes. Since this check follows the permission
                    // check, an unauthorized user gets Forbidden even when the revision is
                    // approved.
                    if (row.DataApprovazione != null)
                    { tx.Rollback(); return new DocRevisioneNotaResult(DocRevisioneNotaStatus.Approved); }
                    // The check runs after the gates and before the UPDATE, under the row lock, so
                    // the version it compares is the one about to be overwritten.
                    Syrilio.Common.DataVersion.Check(conn, tx, RevisioneNotaVersionSql, new { r = idRevisione }, expectedVersion, "Le note di revisione sono state modificate da un altro utente dopo che la scheda è stata caricata: ricarica la scheda.");
                    conn.Execute(@"UPDATE DOC_REVISIONI SET NOTE = @note, ID_UTENTE_ULT_MOD = @userId, DATA_ULTIMA_MOD = GETDATE()
                       WHERE ID_REVISIONE = @r", new { r = idRevisione, note, userId }, tx);
                    // The version is read after the UPDATE, so the returned value matches the
                    // saved note and the page can save again without reloading.
                    string? newVersion = expectedVersion is null ? null : Syrilio.Common.DataVersion.Read(conn, tx, RevisioneNotaVersionSql, new { r = idRevisione });
                    tx.Commit();
                    return new DocRevisioneNotaResult(DocRevisioneNotaStatus.Success) { Version = newVersion };
                }
            }
        }

        public DocCreateResult PasteDocument(int idCartellaTarget, int idDocumentoSorgente, int userId, bool isAdmin)
        {
            // The source row is read on its own short connection, which is closed before
            // CreateDocument runs.
            DocArchivioRepository.PasteSourceRow? src;
            using (var conn = _db.Create())
            {
                conn.Open();
                src = conn.QueryFirstOrDefault<DocArchivioRepository.PasteSourceRow>(
                    "SELECT ID_TIPO_DOCUMENTO AS IdTipo, COD_DOCUMENTO AS Codice, DESCR_DOCUMENTO AS Descrizione FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @src",
                    new { src = idDocumentoSorgente });
            }
            if (src is null)
                return new DocCreateResult(DocCreateStatus.SourceNotFound, null, null, null, null);

            // Type, code and description come from the source document, with a null description
            // turned into an empty string. The target folder and the source id are passed on. This
            // method makes no permission check of its own and passes userId and isAdmin on to
            // CreateDocument.
            var input = new DocCreateInput(idCartellaTarget, src.IdTipo, src.Codice, src.Descrizione ?? "", null, null, 0, null, idDocumentoSorgente, false, false, false, true);
            return CreateDocument(input, userId, isAdmin, null);
        }

        public DocCreateResult CreateDocumentHeader(DocCreateHeaderInput input, int userId, bool isAdmin)
        {
            using (var conn = _db.Create())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // The folder's existence is checked before permission, so a missing folder
                    // reports FolderNotFound even to non-admins.
                    if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_CARTELLE WHERE ID_CARTELLA = @id", new { id = input.IdCartella }, tx) == 0)
                    { tx.Rollback(); return new DocCreateResult(DocCreateStatus.FolderNotFound, null, null, null, null); }

                    // Admins skip the query; anyone else needs INS or M on the target folder.
                    bool hasIns = isAdmin || conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @id AND ID_UTENTE = @userId AND (INS = 'Y' OR M = 'Y')) THEN 1 ELSE 0 END",
                        new { id = input.IdCartella, userId }, tx) == 1;
                    if (!hasIns)
                    { tx.Rollback(); return new DocCreateResult(DocCreateStatus.Forbidden, null, null, null, null); }

                    var tipo = conn.QueryFirstOrDefault<CreateTipoRow>(@"
            SELECT MODELLO AS Modello, CODICE_OBBLIGATORIO AS CodiceObbligatorio, CODICE_PREFISSO AS CodicePrefisso,
                   DESCR_NUOVO_DOCUMENTO AS DescrNuovoDocumento, DESCR_TIPO_DOCUMENTO AS DescrTipoDocumento
            FROM DOC_TIPI_DOCUMENTO WHERE ID_TIPO_DOCUMENTO = @t", new { t = input.IdTipoDocumento }, tx);
                    if (tipo == null)
                    { tx.Rollback(); return new DocCreateResult(DocCreateStatus.TipoNotFound, null, null, null, null); }

                    // Example: a blank input code with the prefix " AB- " gives "AB-", and an
                    // input of "  X1 " gives "X1". A blank input with no prefix gets the fixed
                    // placeholder text when CodiceObbligatorio is "Y", and becomes null otherwise.
                    string? codice = string.IsNullOrWhiteSpace(input.Codice) ? tipo.CodicePrefisso?.Trim() : input.Codice.Trim();
                    if (tipo.CodiceObbligatorio == "Y" && string.IsNullOrWhiteSpace(codice))
                        codice = "Inserire il codice"; // comportamento storico preservato
                    if (string.IsNullOrWhiteSpace(codice))
                        codice = null; // salvato come NULL

                    // Example: a blank input, a null DescrNuovoDocumento and the type description
                    // "Procedura" give "Nuovo Procedura". When the type description is also null,
                    // the result trims to "Nuovo".
                    string? descr = string.IsNullOrWhiteSpace(input.Descrizione)
                        ? (!string.IsNullOrWhiteSpace(tipo.DescrNuovoDocumento)
                            ? tipo.DescrNuovoDocumento!.Trim()
                            : ("Nuovo " + tipo.DescrTipoDocumento).Trim())
                        : input.Descrizione.Trim();


                    // The id comes from the named sequence within this transaction. The header is
                    // always inserted with STATO 'A', and MODELLO falls back to "N" when the type
                    // leaves it empty.
                    int idDoc = Syrilio.Common.Sequences.NextId(conn, tx, "DOCN_ID_DOCUMENTO");
                    conn.Execute(@"
            INSERT INTO DOC_DOCUMENTI
              (ID_DOCUMENTO, ID_CARTELLA, ID_TIPO_DOCUMENTO, STATO, COD_DOCUMENTO, DESCR_DOCUMENTO, MODELLO, NOTE,
               ID_UTENTE_INS, DATA_INSERIMENTO)
            VALUES
              (@idDoc, @folder, @idTipo, 'A', @cod, @descr, @modello, @note, @userId, GETDATE())",
                        new
                        {
                            idDoc,
                            folder = input.IdCartella,
                            idTipo = input.IdTipoDocumento,
                            cod = codice,   // null => SQL NULL, non stringa vuota
                            descr,
                            modello = string.IsNullOrEmpty(tipo.Modello) ? "N" : tipo.Modello,
                            note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
                            userId,
                        }, tx);

                    tx.Commit();
                    // Only the new document id is returned; the other result slots stay null.
                    return new DocCreateResult(DocCreateStatus.Success, idDoc, null, null, null);
                }
            }
        }

        // -------------------------------------------------------------
        // Pagina "Tag" (docTags.asp): elenco tag assegnati al documento.
        // -------------------------------------------------------------
        public List<DocTag> Tag(int idDocumento, int userId, bool isAdmin)
        {
            // The connection is not opened explicitly, and Dapper opens and closes it around the
            // query. isAdmin is sent as the integer 1 or 0.
            using (var conn = _db.Create())
                return conn.Query<DocTag>(TagsSql,
                    new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
        }

        // -------------------------------------------------------------
        // Tag: gruppi + tag + flag assegnazione al documento.
        // -------------------------------------------------------------
        public List<DocTagLookup> TagTypes(int idDocumento)
        {
            // Lists every tag type ordered by group and description. Assegnato is set when the
            // document already carries that type. No permission check is made here.
            using (var conn = _db.Create())
                return conn.Query<DocTagLookup>(@"
            SELECT DTT.ID_TIPO_TAG AS Id, DTT.GRUPPO AS Gruppo, DTT.DESCR_TAG AS Descr,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM DOC_TAGS DT WHERE DT.ID_TIPO_TAG = DTT.ID_TIPO_TAG AND DT.ID_DOCUMENTO = @idDocumento)
                        THEN 1 ELSE 0 END AS BIT) AS Assegnato
            FROM DOC_TIPI_TAG DTT
            ORDER BY DTT.GRUPPO, DTT.DESCR_TAG",
                        new { idDocumento }).ToList();
        }

        // Sostituisce l'insieme dei tag del documento (i tipi sono inseriti uno a uno).
        public DocTagResult SaveTag(int idDocumento, DocTagSaveInput input, int userId, bool isAdmin, string? expectedVersion = null)
        {
            // A null list becomes empty, ids of 0 or less are dropped and duplicates are removed.
            // For example, [3, 0, 3, -1, 5] becomes [3, 5].
            var tipi = (input.IdTipiTag ?? new List<int>()).Where(t => t > 0).Distinct().ToList();
            using (var conn = _db.Create())
            {
                conn.Open();
                // Serializable sul documento: inserisce/sostituisce il suo insieme di tag; UPDLOCK/HOLDLOCK
                // impedisce a due richieste concorrenti di superare entrambe il controllo versione
                // su un insieme gia' cambiato e sovrascrivere il primo salvataggio.
                using (var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    // The count also takes an update lock on the document row and holds it until
                    // commit.
                    if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_DOCUMENTI WITH (UPDLOCK, HOLDLOCK) WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento }, tx) == 0)
                    { tx.Rollback(); return new DocTagResult(DocTagStatus.NotFound); }

                    if (!CanEditDocument(conn, tx, idDocumento, userId, isAdmin))
                    { tx.Rollback(); return new DocTagResult(DocTagStatus.Forbidden); }

                    // Each tag type is looked up with its own query. The first unknown id rolls
                    // back the whole save with InvalidTag, before anything is written.
                    foreach (int t in tipi)
                        if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM DOC_TIPI_TAG WHERE ID_TIPO_TAG = @t", new { t }, tx) == 0)
                        { tx.Rollback(); return new DocTagResult(DocTagStatus.InvalidTag); }

                    Syrilio.Common.DataVersion.Check(conn, tx, TagVersionSql, new { id = idDocumento }, expectedVersion, "I tag del documento sono stati modificati da un altro utente: ricarica la scheda.");
                    // Dapper expands the list into an IN clause. An empty list would give an empty
                    // IN, so the list {0} is sent instead. Since no kept id is 0 after filtering,
                    // every tag of the document is then deleted.
                    conn.Execute(@"DELETE FROM DOC_TAGS WHERE ID_DOCUMENTO = @idDocumento AND ID_TIPO_TAG NOT IN @keep",
                        new { idDocumento, keep = tipi.Count > 0 ? tipi : new List<int> { 0 } }, tx);
                    // Dapper runs the INSERT once for each element. The NOT EXISTS clause skips
                    // tags the document already has, so kept tags are never duplicated, and an
                    // empty selection runs no insert at all.
                    conn.Execute(@"
            INSERT INTO DOC_TAGS (ID_DOCUMENTO, ID_TIPO_TAG)
            SELECT @idDocumento, @t
            WHERE NOT EXISTS (SELECT 1 FROM DOC_TAGS WHERE ID_DOCUMENTO = @idDocumento AND ID_TIPO_TAG = @t)",
                        tipi.Select(t => new { idDocumento, t }), tx);
                    // The version is read after the delete and the inserts, so it describes the
                    // tag set being committed.
                    string? newVersion = Syrilio.Common.DataVersion.Read(conn, tx, TagVersionSql, new { id = idDocumento });
                    tx.Commit();
                    return new DocTagResult(DocTagStatus.Success) { Version = newVersion };
                }
            }
        }

        // Versione ottimistica del contenuto dei tag (vedi DataVersion.cs):
        // inviata dalla pagina e ricontrollata al salvataggio.
        public string? TagVersion(int idDocumento)
            => Syrilio.Common.DataVersion.Read(_db, TagVersionSql, new { id = idDocumento });

        // Gate di lettura delle pagine del dettaglio documento.
        public bool CanRead(int idDocumento, int userId, bool isAdmin)
        {
            // Admins get true even for a document id that does not exist. Anyone else needs one of
            // three grants: a template folder with TEMPLATES 'Y' on the user, a folder with
            // neither PROF_ID nor template and IS_PROF_ADMIN 'Y', or L or M on the folder. A
            // missing document gives false to non-admins.
            using (var conn = _db.Create())
                return conn.ExecuteScalar<int>(@"SELECT CASE WHEN (@isAdmin = 1 OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX
                  INNER JOIN DOC_CARTELLE DCX ON DCX.ID_CARTELLA = DDX.ID_CARTELLA
                  INNER JOIN NGT_UTENTI U ON U.ID_UTENTE = @userId
                WHERE DDX.ID_DOCUMENTO = @idDocumento
                  AND ((DCX.ID_TEMPLATE IS NOT NULL AND U.TEMPLATES = 'Y')
                    OR (DCX.PROF_ID IS NULL AND DCX.ID_TEMPLATE IS NULL AND U.IS_PROF_ADMIN = 'Y')))
              OR EXISTS (
                SELECT 1 FROM DOC_DOCUMENTI DDX INNER JOIN DOC_PERMESSI DP ON DP.ID_CARTELLA = DDX.ID_CARTELLA
                WHERE DDX.ID_DOCUMENTO = @idDocumento AND DP.ID_UTENTE = @userId AND (DP.L = 'Y' OR DP.M = 'Y'))) THEN 1 ELSE 0 END",
                    new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }) == 1;
        }

        // -------------------------------------------------------------
        // Pagina "Documenti Collegati" (docDocCol.asp): bidirezionale.
        // -------------------------------------------------------------
        public List<DocCollegato> Collegati(int idDocumento, int userId, bool isAdmin)
        {
            // Passes the document, the user and isAdmin as 1 or 0 to the linked-document query and
            // materializes the rows into a list.
            using (var conn = _db.Create())
                return conn.Query<DocCollegato>(CollegatiSql, new { idDocumento, userId, isAdmin = isAdmin ? 1 : 0 }).ToList();
        }
    }
}
