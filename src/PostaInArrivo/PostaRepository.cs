/*
 * Links incoming mail messages and attachments, identified by an OTK key, to stored document
 * files, and answers lookup and folder-permission queries around them. Most public methods open
 * their own connection from the factory. RecordOtk and InsertOtk instead run on the caller's
 * connection and transaction. Archiving works in a fixed order: lock and re-check the key, draw a
 * file id, insert the compressed file, insert the module link row, insert the OTK row, then
 * commit. LockAndCheckArchived is the shared guard that keeps two users from archiving the same
 * key at once.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Documenti;
using System.Data;

namespace Syrilio.PostaInArrivo;

/// <summary>
/// Accesso dati della posta in arrivo (tabelle OTK_* e riferimenti documenti).
/// </summary>
public class PostaRepository
{
    /// <summary>
    /// Each method creates a fresh connection from this factory and disposes it when the method
    /// returns.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public PostaRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Riferimenti di archiviazione rintracciati per un insieme di chiavi OTK.</summary>
    public virtual IReadOnlyList<PostaArchivedRow> Archived(IReadOnlyCollection<string> chiavi)
    {
        // An empty key set returns an empty list without opening a connection.
        if (chiavi.Count == 0) return Array.Empty<PostaArchivedRow>();
        using IDbConnection conn = _db.Create();
        // The inner UNION collects keys linked through DOC_ALTRI_FILE and keys linked through
        // DOC_REVISIONI. For DOC_ALTRI_FILE, the origin comes from ID_ORIGINE and the item id from
        // the column that origin uses. DOC_REVISIONI rows get the fixed origin 12 with the
        // document id. The outer query builds a display text: for 12 it is the folder path plus
        // the document description, and for other origins it comes from the matching table. For
        // example, ID_ORIGINE 5 takes ID_CONTO as ItemId and RAGIONE_SOCIALE as Descr. Origins not
        // listed give a null ItemId and Descr, and UNION drops duplicate rows.
        return conn.Query<PostaArchivedRow>(@"
            SELECT M.OTK_MESSAGE_ID AS Chiave, M.OTK_FILE_TYPE AS Tipo, M.OTK_ATTACHMENT_NAME AS Allegato,
                   M.KORD_ID AS Kord, M.ITEM_ID AS ItemId,
                   CASE WHEN M.KORD_ID = 12 THEN
                        dbo.sf_CreaPathCartella((SELECT ID_CARTELLA FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = M.ITEM_ID))
                        + (SELECT DESCR_DOCUMENTO FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = M.ITEM_ID)
                   ELSE CASE M.KORD_ID
                        WHEN 5 THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA WHERE ID_CONTO = M.ITEM_ID)
                        WHEN 7 THEN (SELECT COGNOME + ' ' + NOME FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = M.ITEM_ID)
                        WHEN 22 THEN (SELECT COD_CESPITE + ' - ' + DESCR_CESPITE FROM CES_ANAGRAFICA WHERE ID_CESPITE = M.ITEM_ID)
                        WHEN 4 THEN (SELECT COD_ARTICOLO + ' - ' + DESCR_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = M.ITEM_ID)
                        WHEN 46 THEN (SELECT COGNOME + ' ' + NOME FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = M.ITEM_ID)
                        WHEN 6 THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = M.ITEM_ID)
                        WHEN 38 THEN (SELECT COD_PROGETTO + ' - ' + DESCR_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = M.ITEM_ID)
                        WHEN 14 THEN (SELECT NRO_EVENTO + ' - ' + ISNULL(DESCR_TITOLO, '') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = M.ITEM_ID)
                        WHEN 23 THEN (SELECT ISNULL(DESCR_TITOLO_OPERAZIONE, '') FROM MAN_TESTATA_OPERAZIONI WHERE ID_TESTATA_OP = M.ITEM_ID)
                   END END AS Descr
            FROM (
                SELECT OFI.OTK_MESSAGE_ID, OFI.OTK_FILE_TYPE, OFI.OTK_ATTACHMENT_NAME, DAF.ID_ORIGINE AS KORD_ID,
                       CASE DAF.ID_ORIGINE
                            WHEN 14 THEN DAF.ID_EVENTO WHEN 38 THEN DAF.ID_PROGETTO WHEN 4 THEN DAF.ID_ARTICOLO
                            WHEN 5 THEN DAF.ID_CONTO WHEN 7 THEN DAF.ID_DIPENDENTE WHEN 22 THEN DAF.ID_CESPITE
                            WHEN 46 THEN DAF.ID_CITTADINI WHEN 23 THEN DAF.ID_TESTATA_OP WHEN 6 THEN DAF.ID_FUNZIONE
                       END AS ITEM_ID
                FROM OTK_FILE_INFO OFI
                JOIN DOC_ALTRI_FILE DAF ON DAF.ID_DOC_FILE = OFI.ID_DOC_FILE
                WHERE OFI.OTK_MESSAGE_ID IN @chiavi
                UNION
                SELECT OFI.OTK_MESSAGE_ID, OFI.OTK_FILE_TYPE, OFI.OTK_ATTACHMENT_NAME, 12, DR.ID_DOCUMENTO
                FROM OTK_FILE_INFO OFI
                JOIN DOC_REVISIONI DR ON DR.ID_DOC_FILE = OFI.ID_DOC_FILE
                WHERE OFI.OTK_MESSAGE_ID IN @chiavi
            ) M", new { chiavi }).ToList();
    }

    /// <summary>Default da TAB_PARAMETRI_1: nota di revisione e gruppo.</summary>
    public virtual PostaDefaults Defaults()
    {
        using IDbConnection conn = _db.Create();
        // When no parameter row exists, both defaults fall back to null, and Dapper throws if
        // there is more than one row. Because of the LEFT JOIN, a missing group still returns the
        // note, with a null Gruppo.
        return conn.QuerySingleOrDefault<PostaDefaults>(@"
            SELECT T.ADDIN_DEFAULT_RECIEVED AS NoteRevisione, G.DESCR_GRUPPO AS Gruppo
            FROM TAB_PARAMETRI_1 T
            LEFT JOIN DOC_COMM_GROUPS G ON G.ID_DOC_COMM_GROUP = T.ID_ADDIN_DEFAULT_GROUP_RECIEVED")
            ?? new PostaDefaults(null, null);
    }

    /// <summary>
    /// Crea un nuovo documento allegato al record del modulo e lo
    /// archivia in OTK_FILE_INFO, atomicamente. Con lock + riverifica: se un
    /// collega ha già archiviato la stessa chiave, non crea nulla (null). Restituisce l'ID DOC_FILE.
    /// </summary>
    public virtual int? ArchiveToModule(DocumentiModuleConfig m, int recordId, string ext, byte[] bytes,
        string descrizione, string? gruppo, PostaOtk otk, int userId)
    {
        using IDbConnection conn = _db.Create();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();

        // Lock e riverifica atomici: il lock di range resta fino a commit/rollback;
        // se un collega ha già archiviato la stessa chiave, l'inserimento non parte.
        if (LockAndCheckArchived(conn, tx, otk)) { tx.Rollback(); return null; }
        // The id is drawn inside the transaction and used three times: as the DOC_FILES key, and
        // as both ID_FILE and ID_DOC_FILE in DOC_ALTRI_FILE.
        int idFile = Sequences.NextId(conn, tx, "DOCN_ID_FILE");
        // The content is stored zipped, so FILE_SIZE records the length of the compressed bytes,
        // not the original ones.
        conn.Execute("INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) VALUES (@id, @zip, NEWID(), DATALENGTH(@zip), 'Y')",
            new { id = idFile, zip = DocZip.Zip(bytes, idFile, ext) }, tx);

        // A blank or null group name gives a null group. Otherwise the trimmed name is matched
        // case-insensitively, only among groups whose module flag column is 'Y', and an unknown
        // name also yields null.
        int? groupId = string.IsNullOrWhiteSpace(gruppo)
            ? null
            : conn.QueryFirstOrDefault<int?>(
                "SELECT ID_DOC_COMM_GROUP FROM DOC_COMM_GROUPS WHERE UPPER(DESCR_GRUPPO) = UPPER(@gruppo) AND " + m.GroupFlag + " = 'Y'",
                new { gruppo = gruppo.Trim() }, tx);

        // The module config decides which foreign-key column receives recordId. Both the creator
        // and the last modifier are set to userId, and the creation and modification times both
        // use GETDATE().
        conn.Execute($@"
            INSERT INTO DOC_ALTRI_FILE
              (ID_FILE, ID_ORIGINE, {m.FkColumn}, ID_DOC_FILE, ESTENSIONE_FILE, DESCRIZIONE, ID_DOC_COMM_GROUP, TAGAPPSYNC,
               ID_CREATORE, DATA_CREAZIONE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD)
            VALUES
              (@id, @origine, @recordId, @id, @ext, @descrizione, @groupId, 'N', @userId, GETDATE(), @userId, GETDATE())",
            new { id = idFile, origine = m.Origine, recordId, ext, descrizione, groupId, userId }, tx);

        // The OTK row is written last, referencing the new file id. If any earlier step throws,
        // the transaction is disposed without a commit and none of the rows persist.
        InsertOtk(conn, tx, idFile, otk);
        tx.Commit();
        return idFile;
    }

    /// <summary>Il chiamante può leggere il documento (permesso di visione sulla cartella)?</summary>
    public virtual bool CanReadDocumento(int idDocumento, int userId)
    {
        using IDbConnection conn = _db.Create();
        // Returns true only if the user has L or M on the document's folder, so a nonexistent
        // document yields false.
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_DOCUMENTI D
                JOIN DOC_PERMESSI P ON P.ID_CARTELLA = D.ID_CARTELLA AND P.ID_UTENTE = @userId AND (P.L = 'Y' OR P.M = 'Y')
                WHERE D.ID_DOCUMENTO = @idDocumento) THEN 1 ELSE 0 END",
            new { idDocumento, userId }) == 1;
    }

    /// <summary>Registra l'archiviazione in OTK_FILE_INFO dentro una transazione del chiamante.</summary>
    public virtual void RecordOtk(IDbConnection conn, IDbTransaction tx, int idDocFile, PostaOtk otk)
    {
        // Where ArchiveToModule returns null for a duplicate, this method throws so the caller can
        // abandon its own transaction. The lock lasts only as long as the caller's transaction.
        if (LockAndCheckArchived(conn, tx, otk)) throw new PostaGiaArchiviataException();
        InsertOtk(conn, tx, idDocFile, otk);
    }

    /// <summary>
    /// Counts rows with the same key and type. For type 'E' the attachment name is ignored;
    /// otherwise the stored name is trimmed and compared case-insensitively, and a null Allegato is
    /// compared as an empty string. Only rows whose file is still referenced in DOC_ALTRI_FILE or
    /// DOC_REVISIONI count. UPDLOCK with HOLDLOCK keeps the range locked until the transaction
    /// ends, so a concurrent archiver of the same key waits and then sees the row.
    /// </summary>
    internal static bool LockAndCheckArchived(IDbConnection conn, IDbTransaction tx, PostaOtk otk) =>
        conn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM OTK_FILE_INFO O WITH (UPDLOCK, HOLDLOCK)
            WHERE O.OTK_MESSAGE_ID = @chiave AND O.OTK_FILE_TYPE = @tipo
              AND (@tipo = 'E' OR UPPER(LTRIM(RTRIM(O.OTK_ATTACHMENT_NAME))) = UPPER(@allegato))
              AND (EXISTS (SELECT 1 FROM DOC_ALTRI_FILE D WHERE D.ID_DOC_FILE = O.ID_DOC_FILE)
                OR EXISTS (SELECT 1 FROM DOC_REVISIONI R WHERE R.ID_DOC_FILE = O.ID_DOC_FILE))",
            new { chiave = otk.Chiave, tipo = otk.Tipo, allegato = otk.Allegato ?? "" }, tx) > 0;

    /// <summary>Il chiamante può inserire un documento in questa cartella?</summary>
    public virtual bool CanInsertInFolder(int idCartella, int userId)
    {
        using IDbConnection conn = _db.Create();
        // Insertion is allowed when the user has M or INS on the folder.
        return conn.ExecuteScalar<int>(@"
            SELECT CASE WHEN EXISTS (SELECT 1 FROM DOC_PERMESSI
                WHERE ID_CARTELLA = @idCartella AND ID_UTENTE = @userId AND (M = 'Y' OR INS = 'Y')) THEN 1 ELSE 0 END",
            new { idCartella, userId }) == 1;
    }

    /// <summary>
    /// Performs no duplicate check of its own. With a null transaction it runs outside any
    /// transaction, and Allegato is stored as given, null included.
    /// </summary>
    public static void InsertOtk(IDbConnection conn, IDbTransaction? tx, int idDocFile, PostaOtk otk) =>
        conn.Execute(@"
            INSERT INTO OTK_FILE_INFO (ID_DOC_FILE, OTK_MESSAGE_ID, OTK_FILE_TYPE, OTK_ATTACHMENT_NAME, EMAIL_CREATION_ON)
            VALUES (@idDocFile, @chiave, @tipo, @allegato, @ricevuta)",
            new { idDocFile, chiave = otk.Chiave, tipo = otk.Tipo, allegato = otk.Allegato, ricevuta = otk.Ricevuta }, tx);
}
