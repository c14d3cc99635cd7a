/*
 * Imports a batch of uploaded files as documents under one folder. It first checks that the folder
 * exists and, for non-admins, that the user holds the M permission on it. Then, for each file, it
 * splits the relative path into folder segments and a file name and parses the name with
 * DocImportParser. It finds or creates the matching subfolders, then writes the file, document and
 * revision rows. A folder cache shared across the batch maps relative paths to folder ids, and a
 * failure on one file is recorded as a failed item while the loop continues.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;

namespace Syrilio.Documenti.Import;

/// <summary>
/// Creazione documenti in blocco da file, con sottocartelle in base a percorso relativo e
/// codice+revisione dal nome file. Ogni file viene salvato in una transazione dedicata:
/// un errore non interrompe il resto del batch.
/// </summary>
public class DocImportRepository
{
    private readonly IDbConnectionFactory _db;
    public DocImportRepository(IDbConnectionFactory db) { _db = db; }

    public DocImportResult ImportDocuments(int idCartella, IReadOnlyList<DocImportFile> files,
        DocImportOptions options, int userId, bool isAdmin, int profId)
    {
        using (var conn = _db.Create())
        {
            conn.Open();
            // A gate failure returns zero counts and an empty item list, before any file is looked
            // at.
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM DOC_CARTELLE WHERE ID_CARTELLA = @idCartella",
                    new { idCartella }) == 0)
                return new DocImportResult(DocImportGate.FolderNotFound, 0, 0, new List<DocImportItemResult>());

            // Admins skip this check. It looks only at the target folder, not at subfolders
            // created later in the batch.
            if (!isAdmin && conn.ExecuteScalar<int>(@"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM DOC_PERMESSI WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND M = 'Y')
                  THEN 1 ELSE 0 END", new { idCartella, userId }) != 1)
                return new DocImportResult(DocImportGate.Forbidden, 0, 0, new List<DocImportItemResult>());
        }

        var results = new List<DocImportItemResult>();
        // The empty key maps to the root, and keys are compared case-insensitively, so "Lavori/A"
        // and "lavori/a" share one cached folder id.
        var folderCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [""] = idCartella };

        foreach (var file in files)
        {
            var (segments, name) = SplitRelativePath(file.FileName);
            DocImportParsed parsed = DocImportParser.Parse(name, options);

            // A non-numeric revision rejects the file only when revisions are being imported, and
            // this happens before any database work.
            if (options.ImportaRevisione && parsed.RevisioneParseError)
            {
                results.Add(new DocImportItemResult(file.FileName, false, null, null, parsed.Descrizione, null,
                    "Numero di revisione non numerico nel nome del file"));
                continue;
            }

            try
            {
                // Folders and the document are saved in separate transactions, so subfolders
                // created here stay even if CreateOne then fails.
                int targetFolder = ResolveFolder(idCartella, segments, userId, profId, folderCache);
                (int resultDocId, string? resultCode) = CreateOne(targetFolder, file.Bytes, parsed, options, userId);
                results.Add(new DocImportItemResult(file.FileName, true, resultDocId, resultCode, parsed.Descrizione,
                    parsed.NroRevisione, null));
            }
            catch (Exception ex)
            {
                // The exception message becomes the item's error text, cut to 200 characters.
                var msg = ex.Message;
                results.Add(new DocImportItemResult(file.FileName, false, null, null, parsed.Descrizione, null,
                    msg.Length > 200 ? msg.Substring(0, 200) : msg));
            }
        }

        int created = results.Count(i => i.Created);
        return new DocImportResult(DocImportGate.Ok, created, results.Count - created, results);
    }

    /// <summary>Normalizza i separatori e separa i segmenti di cartella dal nome file finale.</summary>
    private static (List<string> folders, string fileName) SplitRelativePath(string? relativePath)
    {
        // Example: "Fold\Sub//doc.pdf" becomes ["Fold","Sub","doc.pdf"], which gives segments
        // ["Fold","Sub"] and the name "doc.pdf"; empty pieces are dropped.
        var parts = (relativePath ?? string.Empty).Replace('\\', '/')
            .Split('/').Where(p => p.Length > 0).ToList();
        if (parts.Count == 0)
            return (new List<string>(), relativePath ?? "documento");
        string fileName = parts[^1];
        parts.RemoveAt(parts.Count - 1);
        return (parts, fileName);
    }

    /// <summary>Risolve (creandole al bisogno) le sottocartelle figlie di <paramref name="rootId"/>.</summary>
    private int ResolveFolder(int rootId, IReadOnlyList<string> segments, int userId, int profId,
        Dictionary<string, int> cache)
    {
        if (segments.Count == 0)
            return rootId;

        // The full joined path is the cache key, so a repeated path costs no database round trip.
        string key = string.Join("/", segments);
        if (cache.TryGetValue(key, out int cached))
            return cached;

        using (var conn = _db.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                int current = rootId;
                string running = "";
                // New ids are held here and copied into the shared cache only after the commit, so
                // a rolled-back folder id never reaches the cache.
                var pending = new Dictionary<string, int>();
                foreach (var segment in segments)
                {
                    // Walks growing prefixes, e.g. "A", then "A/B", then "A/B/C". Cached prefixes
                    // are reused and the walk carries on beneath them.
                    running = running.Length == 0 ? segment : running + "/" + segment;
                    if (cache.TryGetValue(running, out int hit))
                    {
                        current = hit;
                        continue;
                    }
                    current = EnsureChildFolder(conn, tx, current, segment, userId, profId);
                    pending[running] = current;
                }
                tx.Commit();
                foreach (var p in pending) cache[p.Key] = p.Value;
                return current;
            }
        }
    }

    /// <summary>Restituisce la figlia esistente (univoca per parent+nome+profilo) o ne crea una
    /// nuova a rispecchio dei permessi del padre.</summary>
    private static int EnsureChildFolder(IDbConnection conn, IDbTransaction tx, int parentId, string name,
        int userId, int profId)
    {
        // Names are cut to 80 characters before both lookup and insert, so two names sharing the
        // first 80 characters resolve to the same folder.
        string descr = name.Length > 80 ? name.Substring(0, 80) : name;
        // UPDLOCK with HOLDLOCK keeps the looked-up range locked until commit, so a concurrent
        // import cannot insert the same child between this check and the insert below. Only
        // non-template folders of the same profile match.
        int? existing = conn.QueryFirstOrDefault<int?>(@"
            SELECT TOP 1 ID_CARTELLA FROM DOC_CARTELLE WITH (UPDLOCK, HOLDLOCK)
            WHERE ID_PADRE = @parentId AND DESCR_CARTELLA = @descr AND PROF_ID = @profId AND ID_TEMPLATE IS NULL",
            new { parentId, descr, profId }, tx);
        if (existing is int found)
            return found;

        int newId = Sequences.NextId(conn, tx, "DOCN_ID_CARTELLA");
        conn.Execute(@"
            INSERT INTO DOC_CARTELLE (ID_CARTELLA, DESCR_CARTELLA, ID_PADRE, DATA_CREAZIONE, ID_CREATORE,
                                      DATA_MODIFICA, ID_MODIFICATORE, PROF_ID)
            VALUES (@id, @descr, @parentId, GETDATE(), @userId, GETDATE(), @userId, @profId)",
            new { id = newId, descr, parentId, userId, profId }, tx);
        // The new folder gets a copy of every permission row of its parent, user by user.
        conn.Execute(@"
            INSERT INTO DOC_PERMESSI (ID_UTENTE, ID_CARTELLA, L, R, V, A, D, M, REV, INS)
            SELECT ID_UTENTE, @id, L, R, V, A, D, M, REV, INS FROM DOC_PERMESSI WHERE ID_CARTELLA = @parentId",
            new { id = newId, parentId }, tx);
        return newId;
    }

    /// <summary>Crea un documento da file: tipo, zip, documento, revisione.</summary>
    private (int idDoc, string? code) CreateOne(int targetFolder, byte[] bytes, DocImportParsed parsed,
        DocImportOptions o, int userId)
    {
        using (var conn = _db.Create())
        {
            conn.Open();
            using (IDbTransaction tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // The default type is used unless extension mapping is on and finds a row; e.g.
                // ".PDF" is looked up as "pdf".
                int idTipo = o.IdTipoDefault;
                if (o.UsaTipiDaEstensione)
                {
                    string ext = parsed.Extension.TrimStart('.').ToLowerInvariant();
                    int? mapped = conn.QueryFirstOrDefault<int?>(
                        "SELECT TOP 1 ID_TIPO_DOCUMENTO FROM DOC_TIPI_FILE WHERE LOWER(ESTENSIONE) = @ext AND ID_TIPO_DOCUMENTO IS NOT NULL",
                        new { ext }, tx);
                    if (mapped is int t)
                        idTipo = t;
                }

                int idFile = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
                // The stored content is compressed, while FILE_SIZE records the length of the
                // original bytes.
                byte[] zip = DocZip.Zip(bytes, idFile, parsed.Extension);
                conn.Execute(
                    "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@idFile, @zip, NEWID(), @size, 'Y')",
                    new { idFile, zip, size = bytes.Length }, tx);

                int idDoc = Sequences.NextId(conn, tx, "DOCN_ID_DOCUMENTO");
                string? code = parsed.Codice;
                // A code parsed from the file name wins. Otherwise, with CreaCodice, the document
                // id is used: id 42 with length 6 gives "000042", and a length of 0 or less gives
                // "42". With neither, the code stays null.
                if (code == null && o.CreaCodice)
                {
                    code = o.LunghezzaCodice > 0 ? idDoc.ToString().PadLeft(o.LunghezzaCodice, '0') : idDoc.ToString();
                }
                conn.Execute(@"
            INSERT INTO DOC_DOCUMENTI
              (ID_DOCUMENTO, ID_CARTELLA, ID_TIPO_DOCUMENTO, STATO, COD_DOCUMENTO, DESCR_DOCUMENTO, MODELLO,
               ID_UTENTE_INS, DATA_INSERIMENTO)
            VALUES
              (@idDoc, @targetFolder, @idTipo, 'A', @cod, @descr, 'N', @userId, GETDATE())",
                    new { idDoc, targetFolder, idTipo, cod = code, descr = parsed.Descrizione, userId }, tx);

                int idRev = Sequences.NextId(conn, tx, "DOCN_ID_REVISIONE");
                // The revision ties the document to the file row through idFile. Its number comes
                // from the parsed name and may be null.
                conn.Execute(@"
            INSERT INTO DOC_REVISIONI
              (ID_REVISIONE, ID_DOCUMENTO, NRO_REVISIONE, ID_UBICAZIONE, MULT_VER, ID_DOC_FILE, ESTENSIONE_FILE,
               ID_REDATTORE, DATA_CREAZIONE)
            VALUES
              (@idRev, @idDoc, @nro, 1, 'N', @idFile, @ext, @userId, GETDATE())",
                    new { idRev, idDoc, nro = parsed.NroRevisione, idFile, ext = parsed.Extension, userId }, tx);

                // All four inserts commit together; if any step throws, the transaction is
                // disposed without commit and none of this document's rows are kept.
                tx.Commit();
                return (idDoc, code);
            }
        }
    }
}
