using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Documenti;

/// <summary>
/// Dapper builds this from LoadMeta's column aliases. IdCreatore is 0 when ID_CREATORE is null, so
/// a missing creator reads as 0.
/// </summary>
public sealed record DocAltriFileMeta(int RecordId, int IdDocFile, int? IdUtenteEstr, string? Ext, int IdCreatore = 0);

/// <summary>
/// Write path of a unit's attachments (strangler slice): create (DOC_FILES + DOC_ALTRI_FILE), delete,
/// and the manual check-out / check-in / undo-checkout cycle. Callers pre-check ownership / cycle state
/// ('visibilità = proprietà'); these methods only mutate. Variable-module-config unit (marker § 9.2);
/// chiavi implicite via Sequences.
/// </summary>
public class DocAltriFileWriteRepository
{
    /// <summary>
    /// One value from this sequence keys both tables, so a new attachment's ID_FILE and ID_DOC_FILE
    /// are equal.
    /// </summary>
    private const string SeqName = "DOCN_ID_FILE"; // DOC_ALTRI_FILE.ID_FILE = DOC_FILES.ID_DOC_FILE

    private readonly IDbConnectionFactory _db;

    public DocAltriFileWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Create: new id (chiave implicita), store the zipped bytes in DOC_FILES, insert the row (own gruppo).</summary>
    public virtual int NewFile(DocumentiModuleConfig m, int recordId, string descrizione, string ext, byte[] bytes, int userId)
        => Insert(m, recordId, descrizione, ext, bytes, userId, groupFromIdFile: null);

    /// <summary>
    /// Create as a new version in the same group as another attachment (CreaVersione_P): the new version shares
    /// the source row's ID_DOC_COMM_GROUP / RAGGRUPPA. SELECT-guarded INSERT-SELECT — one statement, same shape as
    /// Ripeti_Attivita_Documenti.
    /// </summary>
    public virtual int NewFileInGroupOf(DocumentiModuleConfig m, int recordId, int groupFromIdFile, string descrizione, string ext, byte[] bytes, int userId)
        => Insert(m, recordId, descrizione, ext, bytes, userId, groupFromIdFile);

    /// <summary>Create with the given group label (RAGGRUPPA); null leaves the file ungrouped.</summary>
    public virtual int NewFileInGroup(DocumentiModuleConfig m, int recordId, string? gruppo, string descrizione, string ext, byte[] bytes, int userId)
    {
        int idFile = NewFile(m, recordId, descrizione, ext, bytes, userId);
        if (gruppo != null)
        {
            using var con = _db.Create();
            con.Execute("UPDATE DOC_ALTRI_FILE SET RAGGRUPPA = @gruppo WHERE ID_FILE = @idFile", new { gruppo, idFile });
        }
        return idFile;
    }

    private int Insert(DocumentiModuleConfig m, int recordId, string descrizione, string ext, byte[] bytes, int userId, int? groupFromIdFile)
    {
        using var con = _db.Create();
        con.Open();
        using var tx = con.BeginTransaction();

        // The id is drawn before zipping because DocZip.Zip takes it. Both inserts below reuse the
        // same value.
        int idFile = Sequences.NextId(con, tx, SeqName);
        byte[] zip = DocZip.Zip(bytes, idFile, ext);

        // FILE_SIZE records the uncompressed length. 1,000 input bytes zipped to 300 still store
        // 1000.
        con.Execute(
            "INSERT INTO DOC_FILES (ID_DOC_FILE, DOCUMENT, GUID, FILE_SIZE, IS_COMPRESSED) " +
            "VALUES (@id, @zip, NEWID(), @size, 'Y')",
            new { id = idFile, zip, size = bytes.Length }, tx);

        // Source's gruppo cloned in-statement when creating a version of an existing attachment (groupFromIdFile passed only then);
        // LEFT JOIN keeps one-row semantics (never anything from a foreign module); no match or null -> NULL columns.
        con.Execute(
            "\r\n            INSERT INTO DOC_ALTRI_FILE\r\n              (ID_FILE, ID_ORIGINE, " + m.FkColumn + ", ID_DOC_FILE, ESTENSIONE_FILE, DESCRIZIONE, TAGAPPSYNC,\r\n               ID_CREATORE, DATA_CREAZIONE, ID_UTENTE_ULT_MOD, DATA_ULTIMA_MOD, ID_DOC_COMM_GROUP, RAGGRUPPA)\r\n            SELECT @id, @origine, @recordId, @id, @ext, @descrizione, 'N', @userId, GETDATE(), @userId, GETDATE(),\r\n                   s.ID_DOC_COMM_GROUP, s.RAGGRUPPA\r\n            FROM (SELECT 1 AS X) one\r\n            LEFT JOIN DOC_ALTRI_FILE s ON s.ID_FILE = @groupFromIdFile AND s.ID_ORIGINE = @origine",
            new { id = idFile, origine = m.Origine, recordId, ext, descrizione, userId, groupFromIdFile }, tx);

        // Both inserts commit together. An exception before this point leaves the transaction
        // uncommitted, and disposing it rolls both back.
        tx.Commit();
        return idFile;
    }

    /// <summary>Cancella: remove the row (ID_UTENTE_ESTR IS NULL guard) and then the DOC_FILES bytes.</summary>
    public virtual int Delete(int idFile, int idDocFile)
    {
        using var con = _db.Create();
        con.Open();
        using var tx = con.BeginTransaction();
        // Returns 0 while the attachment is checked out or already gone.
        int n = con.Execute(
            "DELETE FROM DOC_ALTRI_FILE WHERE ID_FILE = @idFile AND ID_UTENTE_ESTR IS NULL",
            new { idFile }, tx);
        // DOC_FILES is removed only after the row delete matched, so a checked-out attachment
        // keeps its bytes.
        if (n > 0)
            con.Execute("DELETE FROM DOC_FILES WHERE ID_DOC_FILE = @idDocFile", new { idDocFile }, tx);
        tx.Commit();
        return n;
    }

    /// <summary>Owning row metadata for tenant/ownership pre-checks and cycle state (ID_UTENTE_ESTR).</summary>
    public virtual DocAltriFileMeta? LoadMeta(DocumentiModuleConfig m, int idFile)
    {
        using var con = _db.Create();
        // Returns null when the id is missing or belongs to another origin.
        return con.QueryFirstOrDefault<DocAltriFileMeta>(
            "SELECT " + m.FkColumn + " AS RecordId, ID_DOC_FILE AS IdDocFile, ID_UTENTE_ESTR AS IdUtenteEstr, ESTENSIONE_FILE AS Ext, ISNULL(ID_CREATORE, 0) AS IdCreatore " +
            "FROM DOC_ALTRI_FILE WHERE ID_FILE = @idFile AND ID_ORIGINE = @origine",
            new { idFile, origine = m.Origine });
    }

    /// <summary>Check-out takes the cycle (ID_UTENTE_ESTR IS NULL guard) and prefills computer name / checked-out-file marker.</summary>
    public virtual int SetCheckout(int idFile, int userId)
    {
        using var con = _db.Create();
        // The IS NULL guard makes taking the lock atomic: of two concurrent calls, only one gets
        // 1. An existing holder, the caller included, yields 0.
        return con.Execute(
            "UPDATE DOC_ALTRI_FILE SET ID_UTENTE_ESTR=@userId, DATA_ESTRAZIONE=GETDATE(), COMPUTER_NAME='web', CHECKEDOUTFILE='D' WHERE ID_FILE=@idFile AND ID_UTENTE_ESTR IS NULL",
            new { idFile, userId });
    }

    /// <summary>Annulla(/Libera) check-out: only the estrattore, or (elevated ≈ O_MODIFICARE) a Responsabile gestione.</summary>
    public virtual int ClearCheckout(int idFile, int userId, bool elevated)
    {
        using var con = _db.Create();
        // @elevated=1 lets an elevated user release someone else's lock. An unlocked row yields 0.
        return con.Execute(
            "UPDATE DOC_ALTRI_FILE SET ID_UTENTE_ESTR=NULL, DATA_ESTRAZIONE=NULL, COMPUTER_NAME=NULL, CHECKEDOUTFILE=NULL WHERE ID_FILE=@idFile AND ID_UTENTE_ESTR IS NOT NULL AND (ID_UTENTE_ESTR=@userId OR @elevated=1)",
            new { idFile, userId, elevated });
    }

    /// <summary>Check-in: with the cycle taken by me, replace the content (fresh zip in DOC_FILES) and clear the cycle.</summary>
    public virtual int Checkin(int idDocFile, int idFile, string ext, byte[] bytes, int userId)
    {
        // Zipped before the connection opens, keyed by the content id idDocFile rather than
        // idFile.
        byte[] zip = DocZip.Zip(bytes, idDocFile, ext);
        using var con = _db.Create();
        con.Open();
        using var tx = con.BeginTransaction();
        // Only the lock holder matches. Releasing the lock and stamping the new extension happen
        // in one statement.
        int n = con.Execute(
            "UPDATE DOC_ALTRI_FILE SET ID_UTENTE_ESTR=NULL, DATA_ESTRAZIONE=NULL, COMPUTER_NAME=NULL, CHECKEDOUTFILE=NULL, ESTENSIONE_FILE=@ext, ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE() WHERE ID_FILE=@idFile AND ID_UTENTE_ESTR=@userId",
            new { idFile, userId, ext }, tx);
        // Content is replaced only when that update matched, so a caller without the lock changes
        // nothing and gets 0.
        if (n > 0)
            con.Execute(
                "UPDATE DOC_FILES SET DOCUMENT=@zip, FILE_SIZE=@size, IS_COMPRESSED='Y' WHERE ID_DOC_FILE=@idDocFile",
                new { idDocFile, zip, size = bytes.Length }, tx);
        tx.Commit();
        return n;
    }

    /// <summary>Aggiornamento metadata: descrizione + gruppo, upserting the gruppo (find by description, else insert/update).</summary>
    public virtual void UpdateMetadata(DocumentiModuleConfig m, int idFile, string descrizione, string? gruppo, int userId)
    {
        using var con = _db.Create();
        con.Open();
        using var tx = con.BeginTransaction();

        int? groupId = null;
        // A null, empty or whitespace-only gruppo sets the row's group to NULL. Otherwise the
        // value is trimmed.
        string? gval = string.IsNullOrWhiteSpace(gruppo) ? null : gruppo!.Trim();
        if (gval != null)
        {
            // Case-insensitive match among groups already enabled for this module. More than one
            // match throws.
            groupId = con.QuerySingleOrDefault<int?>(
                "SELECT ID_DOC_COMM_GROUP FROM DOC_COMM_GROUPS WHERE UPPER(DESCR_GRUPPO)=UPPER(@gruppo) AND " + m.GroupFlag + "='Y'",
                new { gruppo = gval }, tx);
            if (groupId == null)
            {
                // A same-named group without this module's flag is reused and enabled here rather
                // than duplicated.
                groupId = con.QuerySingleOrDefault<int?>(
                    "SELECT ID_DOC_COMM_GROUP FROM DOC_COMM_GROUPS WHERE UPPER(DESCR_GRUPPO)=UPPER(@gruppo)",
                    new { gruppo = gval }, tx);
                if (groupId != null)
                {
                    con.Execute(
                        "UPDATE DOC_COMM_GROUPS SET " + m.GroupFlag + "='Y' WHERE ID_DOC_COMM_GROUP=@groupId",
                        new { groupId }, tx);
                }
                else
                {
                    // OUTPUT returns the new key in the same statement, inside the transaction.
                    groupId = con.QuerySingle<int>(
                        "INSERT INTO DOC_COMM_GROUPS (DESCR_GRUPPO, " + m.GroupFlag + ") OUTPUT INSERTED.ID_DOC_COMM_GROUP VALUES (@gruppo, 'Y')",
                        new { gruppo = gval }, tx);
                }
            }
        }

        // ID_ORIGINE limits the update to this module. No match updates nothing, without error.
        con.Execute(
            "UPDATE DOC_ALTRI_FILE SET DESCRIZIONE=@descrizione, ID_DOC_COMM_GROUP=@groupId, ID_UTENTE_ULT_MOD=@userId, DATA_ULTIMA_MOD=GETDATE() WHERE ID_FILE=@idFile AND ID_ORIGINE=@origine",
            new { descrizione, groupId, userId, idFile, origine = m.Origine }, tx);

        tx.Commit();
    }
}
