/*
 * Imports a batch of uploaded files into an archive folder, creating one document with a first
 * revision per file. ImportDocuments first uses one short-lived connection to check that the
 * folder exists and that the user may edit it, and to load the allowed extensions and whether
 * approval applies. Each file then goes through path splitting, name parsing and the extension and
 * revision checks. Next, ResolveFolder and EnsureChildFolder locate or create its subfolder chain,
 * and CreateOne writes the document. Folder resolution and document creation each run in their own
 * transaction, so a failure undoes only that step for that file and is reported as that file's
 * error. A dictionary from relative path to folder ID is shared across the loop so each subfolder
 * is resolved once per batch.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti.Archivio;

namespace Syrilio.Documenti.Import;

/// <summary>
/// Import massivo di file in archivio: crea N documenti in prima revisione a partire dai file,
/// applicando queste regole: codice e titolo ricavati dal nome del file o zeri-pad dell'ID; tipo di
/// default o, in alternativa, tipo mappato al tipo di file (estensione); approvazione automatica
/// opzionale. Per ogni file apre una transazione propria: un file che fallisce non pregiudica gli
/// altri (l'esito per-file viene restituito al chiamante).
/// </summary>
public class DocImportRepository
{
    private readonly IDbConnectionFactory _db;
    public DocImportRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Importa un plico di file nella cartella <paramref name="idCartella"/>. Gate d'accesso: la
    /// cartella deve esistere e l'utente essere amministratore o avere canEdit (M='Y') sulla
    /// stessa. Il ruolo di approvazione
    /// (<paramref name="userId"/>/<paramref name="isAdmin"/>/<paramref name="profId"/>) serve solo
    /// quando l'import approva; il redattore salvato è l'utente che esegue l'import.
    /// </summary>
    public virtual DocImportResult ImportDocuments(int idCartella, IReadOnlyList<DocImportFile> files,
        DocImportOptions options, int userId, bool isAdmin, int profId)
    {
        // Declared outside the using block so the values loaded on the gate connection stay
        // available after that connection is disposed.
        List<string> allowedExts;
        bool approva;
        var items = new List<DocImportItemResult>();
        // Cartella-foglia per ciascuna sottocartella del plico, per percorso relativo
        // (OrdinalIgnoreCase).
        var folderByRelPath = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase) { [""] = idCartella };

        using (var conn = _db.Create())
        {
            conn.Open();
            // A missing folder returns FolderNotFound with zero counts and an empty item list,
            // before any file is looked at.
            if (conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella",
                    new { idCartella }) == 0)
                return new DocImportResult(DocImportGate.FolderNotFound, 0, 0, items);
            // Admins skip this query; anyone else needs a DOC_PERMESSI row on this exact folder
            // with M = 'Y'. Subfolders created later are not checked separately.
            if (!isAdmin && conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END", new { idCartella, userId }) != 1)
                return new DocImportResult(DocImportGate.Forbidden, 0, 0, items);
            allowedExts = DocumentiRepository.AllowedUploadExtensions(conn, null);
            // Decided once for the whole batch: true when the options request approval or when the
            // archive call returns true.
            approva = options.Approva || DocArchivioRepository.ApproveRoleRequiredToImport(conn, null);
        }

        // Files are handled in input order, and every path through the loop body adds exactly one
        // item, so the item list matches the file list one to one.
        foreach (var file in files)
        {
            var (segments, name) = SplitRelativePath(file.FileName);
            // Parsing happens before the extension check so even rejected items can report the
            // description taken from the name.
            DocImportParsed parsed = DocImportParser.Parse(name, options);
            IReadOnlyList<string> unmanaged = DocFileTypes.Unmanaged(allowedExts, [name]);
            if (unmanaged.Count > 0)
            {
                items.Add(new DocImportItemResult(file.FileName, false, null, null, parsed.Descrizione, null,
                    DocFileTypes.Message(unmanaged), false));
                continue;
            }
            // An unreadable revision number only rejects the file when revisions are taken from
            // file names.
            if (options.ImportaRevisione && parsed.RevisioneParseError)
            {
                items.Add(new DocImportItemResult(file.FileName, false, null, null, parsed.Descrizione, null,
                    "Numero di revisione non numerico nel nome del file", false));
                continue;
            }
            try
            {
                // Failures here, such as a missing approval role or a database error while
                // creating folders, fall into the catch and become this file's error.
                int targetFolder = ResolveFolder(idCartella, segments, approva, userId, isAdmin, profId, folderByRelPath);
                var (idDoc, codice, emailDraft) = CreateOne(targetFolder, file.Bytes, parsed, options, approva, userId, isAdmin);
                items.Add(new DocImportItemResult(file.FileName, true, idDoc, codice,
                    parsed.Descrizione, parsed.NroRevisione, null, approva, emailDraft));
            }
            catch (Exception ex)
            {
                // Long messages are cut to their first 200 characters; a 250-character message is
                // reported as characters 0 to 199.
                var msg = ex.Message;
                items.Add(new DocImportItemResult(file.FileName, false, null, null, parsed.Descrizione,
                    null, msg.Length > 200 ? msg[..200] : msg, false));
            }
        }

        // Errors counts every item not created, including files rejected for extension or revision
        // before any database write.
        int created = items.Count(i => i.Created);
        return new DocImportResult(DocImportGate.Ok, created, items.Count - created, items);
    }

    /// <summary>Percorso relativo ("A/B/file.pdf", '/' o '\') in segmenti di cartella e nome file.</summary>
    private static (List<string> Segments, string Name) SplitRelativePath(string? relativePath)
    {
        // For "A\\B//file.pdf", backslashes become slashes and empty parts are dropped, giving
        // ["A","B","file.pdf"], then segments [A,B] and name "file.pdf".
        var parts = (relativePath ?? string.Empty).Replace('\\', '/').Split('/')
            .Where(p => p.Length > 0).ToList();
        // A null or empty path yields the name "documento"; a path made only of separators yields
        // the original string unchanged.
        if (parts.Count == 0)
            return (new List<string>(), relativePath ?? "documento");
        string name = parts[^1];
        parts.RemoveAt(parts.Count - 1);
        return (parts, name);
    }

    /// <summary>
    /// Cartella-foglia per ciascun segmento di percorso, sotto la cartella radice di destinazione
    /// (esplode il plico nel sottoalbero). Riuso se esiste già una cartella con quel nome sotto lo
    /// stesso padre e PROF_ID; altrimenti la crea ereditandone i permessi. Con
    /// <paramref name="approva"/> verifica che l'utente abbia il ruolo di approvazione sulla
    /// cartella-foglia.
    /// </summary>
    private int ResolveFolder(int rootId, IReadOnlyList<string> segments, bool approva, int userId, bool isAdmin, int profId,
        Dictionary<string, int> cache)
    {
        if (segments.Count == 0)
            return rootId;
        // The key uses "/" like the prefixes built below, and the dictionary ignores case, so
        // "a/B" and "A/b" resolve to the same folder.
        string key = string.Join("/", segments);
        if (cache.TryGetValue(key, out int known))
            return known;
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        int current = rootId;
        string prefix = "";
        var created = new Dictionary<string, int>();
        foreach (string seg in segments)
        {
            prefix = prefix.Length == 0 ? seg : prefix + "/" + seg;
            // A prefix already resolved by an earlier file is reused without a query, so only the
            // unknown tail of the path is looked up or created.
            if (cache.TryGetValue(prefix, out int cachedSeg))
            {
                current = cachedSeg;
                continue;
            }
            current = EnsureChildFolder(conn, tx, current, seg, userId, profId);
            // New IDs are collected here and merged into the shared cache only after commit. If
            // the approver check throws, the rolled-back folders never enter the cache.
            created[prefix] = current;
        }
        // Only the leaf folder is checked, and only when the full path was not cached; CreateOne
        // repeats the check on the target folder anyway.
        if (approva)
            RequireApprover(conn, tx, current, userId, isAdmin);
        tx.Commit();
        foreach (var kv in created)
            cache[kv.Key] = kv.Value;
        return current;
    }

    /// <summary>Rifiuta (Forbidden) l'approvazione diretta se l'utente non ha il ruolo di approvazione sulla cartella.</summary>
    private static void RequireApprover(IDbConnection conn, IDbTransaction tx, int idCartella, int userId, bool isAdmin)
    {
        if (!DocArchivioRepository.CanApproveInFolder(conn, tx, idCartella, userId, isAdmin))
            throw ApiException.Forbidden("Non si possiede il ruolo di approvazione nella cartella di destinazione del file");
    }

    private static int EnsureChildFolder(IDbConnection conn, IDbTransaction tx, int parentId, string name, int userId, int profId)
    {
        // The same truncated name is used for lookup and insert, so two names sharing their first
        // 80 characters resolve to the same folder.
        string descr = name.Length > 80 ? name[..80] : name;
        // UPDLOCK with HOLDLOCK keeps the lock on this range until the transaction ends, so a
        // concurrent import of the same name waits instead of inserting a duplicate. Only folders
        // with the same PROF_ID and no template are reused.
        int? existing = conn.QueryFirstOrDefault<int?>(@"
            SELECT TOP 1 ID_CARTELLA FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
            WHERE ID_PADRE = @parentId AND DESCR_CARTELLA = @descr AND PROF_ID = @profId AND ID_TEMPLATE IS NULL",
            new { parentId, descr, profId }, tx);
        if (existing.HasValue) return existing.Value;
        int newId = Sequences.NextId(conn, tx, "DOCN_ID_CARTELLA");
        conn.Execute(@"
            INSERT INTO DOC_CARTELLE (ID_CARTELLA, DESCR_CARTELLA, ID_PADRE, DATA_CREAZIONE, ID_CREATORE,
                                      DATA_MODIFICA, ID_MODIFICATORE, PROF_ID)
            VALUES (@id, @descr, @parentId, GETDATE(), @userId, GETDATE(), @userId, @profId)",
            new { id = newId, descr, parentId, userId, profId }, tx);
        // Every permission row of the parent is copied, so users who could edit the parent,
        // including the importer, keep the same rights on the new folder.
        conn.Execute(@"
            INSERT INTO DOC_PERMESSI (ID_UTENTE, ID_CARTELLA, L, R, V, A, D, M, REV, INS)
            SELECT ID_UTENTE, @id, L, R, V, A, D, M, REV, INS FROM DOC_PERMESSI WHERE ID_CARTELLA = @parentId",
            new { id = newId, parentId }, tx);
        return newId;
    }

    /// <summary>
    /// Crea un documento: DOC_FILES (zip sempre, Y), DOC_DOCUMENTI, prima revisione; con
    /// <paramref name="approva"/> approvazione + verifica di creazione + distribuzione automatica.
    /// </summary>
    private (int IdDocumento, string Codice, DocDistribuzioneEmailDraft? EmailDraft) CreateOne(int targetFolder, byte[]? bytes, DocImportParsed parsed,
        DocImportOptions o, bool approva, int userId, bool isAdmin)
    {
        using var conn = _db.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        // The approval check runs inside the document's own transaction, just before its rows are
        // written.
        if (approva)
            RequireApprover(conn, tx, targetFolder, userId, isAdmin);

        // Tipo: tipo di default, sostituito dal tipo associato all'estensione (senza corrispondenza
        // o con tipo vuoto resta il default).
        int idTipo = o.IdTipoDefault;
        if (o.UsaTipiDaEstensione)
        {
            // ".PDF" becomes "pdf", matched against the lowercased ESTENSIONE column.
            string ext = parsed.Extension.TrimStart('.').ToLowerInvariant();
            int? tipoByExt = conn.QueryFirstOrDefault<int?>(
                "SELECT TOP 1 ID_TIPO_DOCUMENTO FROM DOC_TIPI_FILE WHERE LOWER(ESTENSIONE) = @ext AND ID_TIPO_DOCUMENTO IS NOT NULL",
                new { ext }, tx);
            if (tipoByExt.HasValue)
                idTipo = tipoByExt.Value;
        }

        // The file ID is taken before zipping because DocZip.Zip receives it as a parameter.
        int idFile = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
        byte[] zipped = DocZip.Zip(bytes!, idFile, parsed.Extension);
        // FILE_SIZE stores the compressed length, computed by DATALENGTH on the zipped bytes.
        conn.Execute(@"INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), DATALENGTH(@zip), 'Y')",
            new { idFile, zip = zipped }, tx);

        int idDoc = Sequences.NextId(conn, tx, "DOCN_ID_DOCUMENTO");
        // A code parsed from the name wins. Otherwise, with CreaCodice, document ID 42 and length
        // 6 give "000042", and with length 0 or less it gives "42".
        string? codice = parsed.Codice ?? (o.CreaCodice
            ? (o.LunghezzaCodice > 0 ? idDoc.ToString().PadLeft(o.LunghezzaCodice, '0') : idDoc.ToString())
            : null);
        conn.Execute(@"
            INSERT INTO DOC_DOCUMENTI
              (ID_DOCUMENTO, ID_CARTELLA, ID_TIPO_DOCUMENTO, STATO, COD_DOCUMENTO, DESCR_DOCUMENTO, MODELLO,
               ID_UTENTE_INS, DATA_INSERIMENTO)
            VALUES
              (@idDoc, @targetFolder, @idTipo, 'A', @cod, @descr, 'N', @userId, GETDATE())",
            new { idDoc, targetFolder, idTipo, cod = codice, descr = parsed.Descrizione, userId }, tx);

        int idRev = Sequences.NextId(conn, tx, "DOCN_ID_REVISIONE");
        // Without approval, the CASE expressions have no ELSE branch, so approver and approval
        // date stay NULL. With approval, the importer is the approver and the date has its time
        // stripped.
        conn.Execute(@"
            INSERT INTO DOC_REVISIONI
              (ID_REVISIONE, ID_DOCUMENTO, NRO_REVISIONE, ID_UBICAZIONE, MULT_VER, ID_DOC_FILE, ESTENSIONE_FILE,
               ID_REDATTORE, DATA_CREAZIONE, ID_APPROVATORE, DATA_APPROVAZIONE)
            VALUES
              (@idRev, @idDoc, @nro, 1, 'N', @idFile, @ext, @userId, GETDATE(),
               CASE WHEN @approva = 1 THEN @userId END, CASE WHEN @approva = 1 THEN CAST(GETDATE() AS DATE) END)",
            new { idRev, idDoc, nro = parsed.NroRevisione, idFile, ext = parsed.Extension, userId, approva }, tx);

        DocDistribuzioneEmailDraft? emailDraft = null;
        if (approva)
        {
            // The creation check and the automatic distribution are written in the same
            // transaction as the document, and the distribution's email draft is returned to the
            // caller.
            DocArchivioRepository.InsertCreationVerifica(conn, tx, idRev, userId);
            emailDraft = DocArchivioRepository.CreateAutomaticDistribution(conn, tx, idRev, userId);
        }

        // Nothing from this file is kept until this commit; an exception before it disposes the
        // open transaction and rolls back its rows.
        tx.Commit();
        return (idDoc, codice!, emailDraft);
    }
}
