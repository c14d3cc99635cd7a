using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cdata;

/// <summary>
/// Scrittura CDATA condivisa: metadati campi attivi + UPSERT/DELETE sulle
/// tabelle valore per (campo, record), sulla stessa transazione/connessione del chiamante.
/// </summary>
public class CdataWriteRepository
{
    private readonly IDbConnectionFactory _db;
    public CdataWriteRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// The caller owns both objects and must commit or roll back, then dispose them.
    /// </summary>
    public virtual (IDbConnection conn, IDbTransaction tx) OpenTransaction()
    {
        var conn = _db.Create();
        try
        {
            conn.Open();
            return (conn, conn.BeginTransaction());
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>Definizioni dei campi attivi dell'app (chiave = FieldId).</summary>
    public virtual Dictionary<int, CdataDef> LoadDefs(int kordApp, IDbConnection conn, IDbTransaction tx)
    {
        var rows = conn.Query(
            @"SELECT f.ID_CDATA_FLD, f.CDATA_NAME, f.CDATA_TYPE, f.OBBLIGATORIO, f.SOLO_LETTURA, f.MIN_VALUE, f.MAX_VALUE
FROM CDATA_FIELDS f JOIN CDATA_SECTIONS s ON s.ID_CDATA_SEC = f.ID_CDATA_SEC
WHERE s.KORD_APP = @kordApp AND f.ATTIVO = 'Y'", new { kordApp }, tx)
            .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
            .Cast<IDictionary<string, object?>>().ToList();
        var res = new Dictionary<int, CdataDef>(rows.Count);
        foreach (var r in rows)
        {
            var d = CdataDef.FromRow(r);
            // A repeated FieldId keeps the last row read.
            res[d.FieldId] = d;
        }
        return res;
    }

    /// <summary>
    /// NULL counts as a live row, not a model row; Upsert always writes Y or N.
    /// </summary>
    private static string IsModelloPred(bool isModello) =>
        isModello ? "ISMODELLO = 'Y'" : "(ISMODELLO IS NULL OR ISMODELLO <> 'Y')";

    /// <summary>
    /// The name is interpolated into SQL, so only identifier characters and dots pass; anything
    /// else, null included, throws before any SQL runs.
    /// </summary>
    private static string SafeTable(string valueTable) =>
        Regex.IsMatch(valueTable ?? string.Empty, "^[A-Za-z_][A-Za-z0-9_.]*$")
            ? valueTable!
            : throw new ArgumentException("Nome tabella non valido.", nameof(valueTable));

    /// <summary>
    /// Upsert su (ID_CDATA_FLD, ID_MODULE_REC_ID, ISMODELLO): tenta prima l'UPDATE con UPDLOCK/HOLDLOCK;
    /// se non c'è nessuna riga, fa l'INSERT.
    /// </summary>
    public virtual void Upsert(int idClifor, int fieldId, string valueTable, object? value,
        IDbConnection conn, IDbTransaction tx, bool isModello = false)
        => UpsertIn(idClifor, fieldId, valueTable, value, conn, tx, isModello);

    /// <summary>The same upsert for callers without a repository instance (static, same SQL).</summary>
    public static void UpsertIn(int idClifor, int fieldId, string valueTable, object? value,
        IDbConnection conn, IDbTransaction? tx, bool isModello = false)
    {
        // HOLDLOCK keeps the key range locked until the transaction ends, so a concurrent upsert
        // of the same key waits here instead of also finding no row and inserting a duplicate.
        int rows = conn.Execute(
            $"UPDATE {SafeTable(valueTable)} WITH (UPDLOCK, HOLDLOCK) SET VALUE = @value " +
            $"WHERE ID_CDATA_FLD = @fieldId AND ID_MODULE_REC_ID = @idClifor AND {IsModelloPred(isModello)}",
            new { value, fieldId, idClifor }, tx);
        if (rows == 0)
            conn.Execute(
                $"INSERT INTO {SafeTable(valueTable)} (ID_CDATA_FLD, ID_MODULE_REC_ID, VALUE, ISMODELLO) " +
                "VALUES (@fieldId, @idClifor, @value, @ism)",
                new { fieldId, idClifor, value, ism = isModello ? "Y" : "N" }, tx);
    }

    /// <summary>Cancella la riga sparsa CDATA del campo per il record.</summary>
    public virtual void Delete(int idClifor, int fieldId, string valueTable, IDbConnection conn, IDbTransaction tx, bool isModello = false)
        => DeleteIn(idClifor, fieldId, valueTable, conn, tx, isModello);

    /// <summary>The same delete for callers without a repository instance (static, same SQL).</summary>
    public static void DeleteIn(int idClifor, int fieldId, string valueTable, IDbConnection conn, IDbTransaction? tx, bool isModello = false)
        => conn.Execute(
            $"DELETE FROM {SafeTable(valueTable)} WHERE ID_CDATA_FLD = @fieldId AND ID_MODULE_REC_ID = @idClifor " +
            $"AND {IsModelloPred(isModello)}",
            new { fieldId, idClifor }, tx);

    /// <summary>Valori live (canonici) dei campi indicati per il record, letti con UPDLOCK/HOLDLOCK.
    /// Una sola query per tipo.</summary>
    public virtual IReadOnlyDictionary<int, string?> ReadLiveCanonValues(int recordId, IReadOnlyList<(int fieldId, CdataType type)> fields,
        IDbConnection conn, IDbTransaction tx, bool isModello = false)
        => ReadLiveCanonValuesIn(recordId, fields, conn, tx, forUpdate: true, isModello);

    /// <summary>The same read for callers without a repository instance; <paramref name="forUpdate"/>
    /// false reads the live values without the UPDLOCK/HOLDLOCK hint.</summary>
    public static IReadOnlyDictionary<int, string?> ReadLiveCanonValuesIn(int recordId, IReadOnlyList<(int fieldId, CdataType type)> fields,
        IDbConnection conn, IDbTransaction? tx, bool forUpdate, bool isModello = false)
    {
        var out_ = new Dictionary<int, string?>();
        // Returns early so no query is built with an empty IN list.
        if (fields.Count == 0) return out_;
        // UPDLOCK/HOLDLOCK: le righe lette restano bloccate fino alla fine della transazione.
        foreach (var grp in fields.GroupBy(f => f.type))
        {
            var ids = grp.Select(f => f.fieldId).ToList();
            var table = grp.Key.ValueTable();
            foreach (var r in conn.Query(
                $"SELECT ID_CDATA_FLD, VALUE FROM {table}{(forUpdate ? " WITH (UPDLOCK, HOLDLOCK)" : "")} " +
                $"WHERE ID_MODULE_REC_ID = @recordId AND {IsModelloPred(isModello)} AND ID_CDATA_FLD IN @ids",
                new { recordId, ids }, tx)
                .Select(r => DapperExtensions.AsDict((IDictionary<string, object?>)r))
                .Cast<IDictionary<string, object?>>().ToList())
            {
                // Fields with no stored row are absent from the result, not null-valued.
                out_[Cols.IntOr(r, "ID_CDATA_FLD", 0)] = CdataValueCanon.FromDb(grp.Key, r["VALUE"]);
            }
        }
        return out_;
    }

    /// <summary>Valore live attuale di un campo, letto su una connessione indipendente. Assente → null.</summary>
    public virtual string? ReadLive(int idClifor, int fieldId, string valueTable)
    {
        // Runs outside any caller transaction, so it does not see that transaction's uncommitted
        // writes and may wait on its locks.
        using var conn = _db.Create();
        var rows = conn.Query(
            $"SELECT VALUE FROM {SafeTable(valueTable)} WHERE ID_CDATA_FLD = @fieldId AND ID_MODULE_REC_ID = @idClifor " +
            $"AND (ISMODELLO IS NULL OR ISMODELLO <> 'Y')", new { fieldId, idClifor }).Cast<IDictionary<string, object?>>().ToList();
        if (rows.Count == 0) return null;
        // Only the first match is used, and the value is trimmed but not canonicalised.
        var v = rows[0]["VALUE"];
        return v == null || v is DBNull ? null : v.ToString()?.Trim();
    }
}
