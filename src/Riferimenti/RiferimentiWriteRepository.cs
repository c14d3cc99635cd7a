using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Riferimenti;

/// <summary>
/// Valori in ingresso di un campo dinamico (create/update), in forma stringa:
/// <c>TypeCode</c> seleziona la tabella valori e il canone di riscrittura.
/// </summary>
public sealed record RefValueIn(int FieldId, int TypeCode, string Value);

/// <summary>Comando di creazione riferimento.</summary>
public sealed record RefCreate(int OwnerId, int TypeId, int DestinationId, int? ContactId,
    IReadOnlyList<RefValueIn> Values);

/// <summary>Comando di modifica riferimento.</summary>
public sealed record RefUpdate(int? DestinationId, int? ContactId,
    IReadOnlyList<RefValueIn> Values);

/// <summary>
/// Scritture del dominio <c>EVA_REFERENCES</c>: creazione, modifica e
/// cancellazione dei riferimenti, dei loro valori e della loro storia.
///
/// Sequenze: <c>EVAN_ID_EVA_REFERENCES</c> (EVA_REFERENCES.ID_EVA_REFERENCES) e
/// <c>TABN_ID_REF_CD_HIST_LIST</c> (REFCDATA_HIST_LIST.ID_REFCDATA_HIST_LIST).
/// </summary>
public class RiferimentiWriteRepository
{
    private const string SeqName = "EVAN_ID_EVA_REFERENCES";
    private const string HistSeqName = "TABN_ID_REF_CD_HIST_LIST";

    private readonly IDbConnectionFactory _db;

    public RiferimentiWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Apre la connessione e la transazione del singolo comando.
    /// </summary>
    public virtual (IDbConnection Conn, IDbTransaction Tx) OpenTransaction()
    {
        IDbConnection conn = _db.Create();
        try
        {
            conn.Open();
            // The caller owns both the connection and the transaction and must commit or roll back and
            // dispose them.
            return (conn, conn.BeginTransaction());
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Crea la testata (EVA_REFERENCES) con ID dalla sequenza
    /// EVAN_ID_EVA_REFERENCES e restituisce l'ID.
    /// </summary>
    public int InsertReference(int typeId, int ownerId, int destId, int? contactId,
        bool isModello, IDbConnection conn, IDbTransaction tx)
    {
        int id = Sequences.NextId(conn, tx, SeqName);
        conn.Execute(@"
            INSERT INTO EVA_REFERENCES
              (ID_EVA_REFERENCES, ID_EVA_REFERENCE_TYPES, ID_EVENTO, ID_FOR_ALL, ID_CONTATTO, IS_MODELLO)
            VALUES (@id, @typeId, @ownerId, @destId, @contactId, @isModello)",
            new { id, typeId, ownerId, destId, contactId, isModello = isModello ? "Y" : "N" }, tx);
        return id;
    }

    /// <summary>
    /// Aggiorna le chiavi della testata (ID_FOR_ALL, ID_CONTATTO).
    /// </summary>
    public virtual void UpdateReference(int id, int destId, int? contactId,
        IDbConnection conn, IDbTransaction tx)
    {
        conn.Execute(@"
            UPDATE EVA_REFERENCES
            SET ID_FOR_ALL = @destId, ID_CONTATTO = @contactId
            WHERE ID_EVA_REFERENCES = @id",
            new { id, destId, contactId }, tx);
    }

    /// <summary>
    /// Scrive un valore campo: cancella il valore precedente e inserisce quello
    /// nuovo sulla tabella di quel tipo via <see cref="RefValueCanon.ToDb"/>.
    /// TypeCode ignoto non scrive nulla; valore convertito nullo lascia solo la
    /// cancellazione.
    /// </summary>
    public static void WriteValue(int refId, RefValueIn v, IDbConnection conn, IDbTransaction tx)
    {
        // An unknown TypeCode returns before the DELETE, so any existing row for that field stays
        // as it is.
        if (!RefFieldType.IsKnown(v.TypeCode))
            return;
        string table = RefFieldType.ValueTable(v.TypeCode);

        // The old value is always removed first, so a field converted to null ends up with no row
        // at all. This is how a value gets cleared.
        conn.Execute($"DELETE FROM {table} " +
            "WHERE ID_EVA_REF_CDATA = @fieldId AND ID_EVA_REFERENCES = @refId",
            new { fieldId = v.FieldId, refId }, tx);

        object? db = RefValueCanon.ToDb(v.TypeCode, v.Value);
        if (db == null)
            return;
        conn.Execute($"INSERT INTO {table} " +
            "(ID_EVA_REF_CDATA, ID_EVA_REFERENCES, VALUE) " +
            "VALUES (@fieldId, @refId, @value)",
            new { fieldId = v.FieldId, refId, value = db }, tx);
    }

    /// <summary>Scrive tutti i valori del riferimento.</summary>
    public virtual void WriteValues(int refId, IReadOnlyList<RefValueIn> values,
        IDbConnection conn, IDbTransaction tx)
    {
        foreach (RefValueIn v in values)
            WriteValue(refId, v, conn, tx);
    }

    /// <summary>
    /// Cancella il riferimento con tutti i valori: cancellazione sulle tabelle
    /// valori indicate, poi sulle tabelle di storia, poi REFCDATA_HIST_LIST e
    /// infine EVA_REFERENCES.
    /// </summary>
    public virtual void DeleteReference(int id, IReadOnlyList<string> allValueTables,
        IDbConnection conn, IDbTransaction tx)
    {
        foreach (string table in allValueTables)
            conn.Execute($"DELETE FROM {table} WHERE ID_EVA_REFERENCES = @id", new { id }, tx);

        // History value rows are found through REFCDATA_HIST_LIST, so they must be deleted before
        // that list; reversing the two would leave them unreachable.
        foreach (string table in RefValueTables.History)
            conn.Execute($@"DELETE FROM {table}
                   WHERE ID_REFCDATA_HIST_LIST IN (
                       SELECT ID_REFCDATA_HIST_LIST FROM REFCDATA_HIST_LIST
                       WHERE ID_EVA_REFERENCES = @id)", new { id }, tx);
        conn.Execute("DELETE FROM REFCDATA_HIST_LIST WHERE ID_EVA_REFERENCES = @id", new { id }, tx);
        // The header goes last, after every value and history row that carries its ID.
        conn.Execute("DELETE FROM EVA_REFERENCES WHERE ID_EVA_REFERENCES = @id", new { id }, tx);
    }

    /// <summary>
    /// Opzione revisioni: true solo se CDATA_REVISIONI_OPTIONS.REFCDATA_HIST
    /// vale 'Y' (case-insensitive) per il KORD_APP indicato; riga
    /// assente = disabilitato.
    /// </summary>
    public virtual bool RevisionsEnabled(int ownerKord, IDbConnection conn, IDbTransaction tx)
    {
        string? hist = conn.ExecuteScalar<string>(
            "SELECT REFCDATA_HIST FROM CDATA_REVISIONI_OPTIONS WHERE KORD_APP = @kord",
            new { kord = ownerKord }, tx);
        // A missing row or NULL column becomes "" and gives false. Trim accepts padded values such
        // as "Y ".
        return string.Equals((hist ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Storia riferimento: riga REFCDATA_HIST_LIST (DATA_REVISIONE = ora del
    /// server, ISMODELLO) poi, per ogni campo di tipo noto con valore non nullo,
    /// riga nella tabella di storia del suo tipo.
    /// </summary>
    public virtual void SnapshotHistory(int refId, IReadOnlyList<RefValueIn> values,
        int userId, bool isModello, IDbConnection conn, IDbTransaction tx)
    {
        // History IDs come from their own sequence, separate from the reference IDs.
        int histId = Sequences.NextId(conn, tx, HistSeqName);
        // DATA_REVISIONE uses the database server clock, not the application clock.
        conn.Execute(@"
            INSERT INTO REFCDATA_HIST_LIST (ID_REFCDATA_HIST_LIST, ID_EVA_REFERENCES, DATA_REVISIONE, ID_UTENTE, ISMODELLO)
            VALUES (@histId, @refId, GETDATE(), @userId, @isModello)",
            new { histId, refId, userId, isModello = isModello ? "Y" : "N" }, tx);

        foreach (RefValueIn v in values)
        {
            // Same filters as WriteValue: unknown types and values converted to null get no
            // history row, so the snapshot matches what was written.
            if (!RefFieldType.IsKnown(v.TypeCode))
                continue;
            object? db = RefValueCanon.ToDb(v.TypeCode, v.Value);
            if (db == null)
                continue;
            string histTable = RefFieldType.HistoryTable(v.TypeCode);
            conn.Execute($"INSERT INTO {histTable} " +
                "(ID_REFCDATA_HIST_LIST, ID_EVA_REF_CDATA, VALUE) " +
                "VALUES (@histId, @fieldId, @value)",
                new { histId, fieldId = v.FieldId, value = db }, tx);
        }
    }

    // --- Stato corrente dalla testata DB, per il version-check dei write ---

    /// <summary>
    /// Testata letta in blocco updlock/rowlock: il thread resta bloccato finché
    /// la transazione concorrente non chiude, e poi legge la riga committata.
    /// Colonne: ID_EVENTO, ID_EVA_REFERENCE_TYPES, ID_FOR_ALL, ID_CONTATTO.
    /// Null se il riferimento non esiste.
    /// </summary>
    public virtual IDictionary<string, object?>? LoadForWrite(int refId,
        IDbConnection conn, IDbTransaction tx)
    {
        // UPDLOCK is held until tx commits or rolls back. Call this inside the same transaction as
        // the writes, before CurrentVersion, so no other writer can change the header between the
        // check and the update.
        dynamic? row = conn.QueryFirstOrDefault(@"
            SELECT ID_EVENTO, ID_EVA_REFERENCE_TYPES, ID_FOR_ALL, ID_CONTATTO
            FROM EVA_REFERENCES WITH (UPDLOCK, ROWLOCK) WHERE ID_EVA_REFERENCES = @refId",
            new { refId }, tx);
        return row == null ? null : DapperExtensions.AsDict((IDictionary<string, object?>)row);
    }

    /// <summary>
    /// Versione corrente derivata dalla testata e dalle righe valori del
    /// riferimento, lette sulla connessione corrente.
    /// </summary>
    public virtual string CurrentVersion(int refId, IDictionary<string, object?> header,
        IDbConnection conn, IDbTransaction tx)
    {
        // lockRows also locks the value rows, so the computed version stays valid until commit.
        Dictionary<int, List<(string Group, IDictionary<string, object?> Row)>> values =
            RiferimentoVersion.ReadValueRows(conn, tx, new[] { refId }, lockRows: true);
        return RiferimentoVersion.Of(header, refId, values);
    }

    /// <summary>
    /// Evento, tipologia, KORD_APP e flag IS_COMMON di un riferimento (testata
    /// più tabella delle tipologie) in sola lettura. Null se il riferimento non
    /// esiste.
    /// </summary>
    public (int EventId, int TypeId, int Kord, bool IsCommon)? Header(int refId)
    {
        using IDbConnection conn = _db.Create();
        // This runs without a transaction or lock, so the result may be stale by the time a later
        // write opens its own transaction.
        dynamic? row = conn.QueryFirstOrDefault(@"
            SELECT r.ID_EVENTO, r.ID_EVA_REFERENCE_TYPES, t.KORD_APP, t.IS_COMMON
            FROM EVA_REFERENCES r
            JOIN EVA_REFERENCE_TYPES t ON t.ID_EVA_REFERENCE_TYPES = r.ID_EVA_REFERENCE_TYPES
            WHERE r.ID_EVA_REFERENCES = @refId", new { refId });
        if (row == null) return null;
        IDictionary<string, object?> d = DapperExtensions.AsDict((IDictionary<string, object?>)row);
        // A column that gives no int falls back to 0, so 0 here does not prove the reference has
        // that ID.
        return (Cols.IntOr(d, "ID_EVENTO", 0), Cols.IntOr(d, "ID_EVA_REFERENCE_TYPES", 0),
            Cols.IntOr(d, "KORD_APP", 0), Cols.IsY(d, "IS_COMMON"));
    }
}
