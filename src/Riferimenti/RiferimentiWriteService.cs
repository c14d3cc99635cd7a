using System.Data;
using System.Net;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Riferimenti.Domain;

namespace Syrilio.Riferimenti;

/// <summary>Write side of riferimenti: create / update / delete with their CDATA value rows,
/// each in one transaction. Values are validated server-side with RefValidator.</summary>
public class RiferimentiWriteService
{
    private readonly RiferimentiWriteRepository _write;
    private readonly IDbConnectionFactory _db;

    /// <summary>A mutating call on a riferimento the owner lost, changed or never had.</summary>
    private const string NotFound = "Riferimento inesistente";

    public RiferimentiWriteService(RiferimentiWriteRepository write, IDbConnectionFactory db)
    {
        _write = write;
        _db = db;
    }

    /// <summary>Creates the riferimento and its writable CDATA values; returns the new id.</summary>
    public int Create(int ownerKord, RefCreate req, int userId) =>
        CreateVersioned(ownerKord, req, userId).RefId;

    /// <summary>Create, also returning the version computed in the same transaction.</summary>
    public (int RefId, string Version) CreateVersioned(int ownerKord, RefCreate req, int userId)
    {
        // Rejected before any lookup or transaction, so a missing destination costs no database
        // work.
        if (req.DestinationId <= 0)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Indicare la destinazione del riferimento");
        // Definitions, value validation and the type-owner check each open their own connection
        // outside the transaction, so bad input is refused before anything is written.
        var (defs, _) = LoadDefs(req.TypeId);
        Validate(defs, req.Values);
        EnsureTypeOwner(req.TypeId, ownerKord);

        // Only owner kord 15 sets the common flag, both on the inserted row and in the history
        // snapshot.
        var common = ownerKord == 15;
        var (conn, tx) = _write.OpenTransaction();
        try
        {
            var refId = _write.InsertReference(req.TypeId, req.OwnerId, req.DestinationId,
                req.ContactId, common, conn, tx);
            foreach (var v in req.Values) RiferimentiWriteRepository.WriteValue(refId, v, conn, tx);
            if (_write.RevisionsEnabled(ownerKord, conn, tx))
                _write.SnapshotHistory(refId, req.Values, userId, common, conn, tx);
            // Read back inside the uncommitted transaction so the returned version covers exactly
            // the rows just written; the header cannot be null here because it was inserted above.
            var version = _write.CurrentVersion(refId,
                _write.LoadForWrite(refId, conn, tx)!, conn, tx);   // just inserted; read back in-tx
            tx.Commit();
            return (refId, version);
        }
        catch
        {
            // Any failure undoes the header and every value row together; the finally block
            // disposes the connection after commit or rollback.
            tx.Rollback();
            throw;
        }
        finally
        {
            conn.Dispose();
        }
    }

    /// <summary>Updates without ownership scoping or version check.</summary>
    public void Update(int refId, int ownerKord, RefUpdate req, int userId) =>
        Update(refId, ownerKord, req, userId, null, null);

    /// <summary>Updates destination, contact and values; with an expected version the
    /// version is checked first and the new one is returned, otherwise null.</summary>
    public string? Update(int refId, int ownerKord, RefUpdate req, int userId, int? ownerId, string? expectedVersion)
    {
        if (req.DestinationId is null or 0)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", "Indicare la destinazione del riferimento");
        // Wording is built before the transaction so every refusal below names the same
        // riferimento.
        var (name, gone) = Wording(refId);
        var (conn, tx) = _write.OpenTransaction();
        try
        {
            // Ownership is checked on the row loaded for write before anything else, and the type
            // is taken from that stored row, not from the request.
            var header = RowVersion.EnsureOwned(expectedVersion, _write.LoadForWrite(refId, conn, tx),
                OwnedBy(ownerId), NotFound, gone);
            var (defs, _) = LoadDefs(Cols.IntOr(header, "ID_EVA_REFERENCE_TYPES"));
            Validate(defs, req.Values);
            // The version is compared before any write, so a stale version throws and the rollback
            // leaves the row untouched.
            if (expectedVersion != null)
                RowVersion.EnsureVersion(expectedVersion, _write.CurrentVersion(refId, header, conn, tx), name, gone);
            _write.UpdateReference(refId, req.DestinationId.Value, req.ContactId, conn, tx);
            _write.WriteValues(refId, req.Values, conn, tx);
            if (_write.RevisionsEnabled(ownerKord, conn, tx))
                _write.SnapshotHistory(refId, req.Values, userId, ownerKord == 15, conn, tx);
            // A new version is computed only when the caller sent one, and it is read after the
            // writes in the same transaction.
            var version = expectedVersion == null
                ? null
                : _write.CurrentVersion(refId, _write.LoadForWrite(refId, conn, tx)!, conn, tx);
            tx.Commit();
            return version;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        finally
        {
            conn.Dispose();
        }
    }

    /// <summary>Deletes without ownership scoping or version check.</summary>
    public void Delete(int refId) => Delete(refId, null, null);

    /// <summary>Deletes the riferimento and its values. A missing riferimento is only
    /// refused when a version was expected.</summary>
    public void Delete(int refId, int? ownerId, string? expectedVersion)
    {
        var (name, gone) = Wording(refId);
        var (conn, tx) = _write.OpenTransaction();
        try
        {
            var header = _write.LoadForWrite(refId, conn, tx);
            // With no expected version, a missing row skips all checks and the delete below just
            // removes nothing, so repeating a delete succeeds. An existing row is still subject to
            // ownership scoping.
            if (header != null || expectedVersion != null)
            {
                header = RowVersion.EnsureOwned(expectedVersion, header, OwnedBy(ownerId), NotFound, gone);
                if (expectedVersion != null)
                    RowVersion.EnsureVersion(expectedVersion, _write.CurrentVersion(refId, header, conn, tx), name, gone);
            }
            // Every value table is cleared, since the field types of the stored values are not
            // loaded here.
            _write.DeleteReference(refId, RefValueTables.All, conn, tx);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        finally
        {
            conn.Dispose();
        }
    }

    /// <summary>The wording naming the addressed riferimento in every refusal.</summary>
    private static (string Name, string Gone) Wording(int refId) =>
        RowVersion.Wording($"Il riferimento N.ro {refId}", 'o');

    /// <summary>Scoping rule over a locked header row: null ownerId ⇒ no scoping at all.</summary>
    private static Func<IDictionary<string, object>, bool>? OwnedBy(int? ownerId) =>
        ownerId is { } o ? row => Cols.IntOr(row, "ID_EVENTO", -1) == o : null;

    /// <summary>The reference type must belong to the owner's module.</summary>
    private void EnsureTypeOwner(int typeId, int ownerKord)
    {
        using var conn = _db.Create();
        var typeKord = conn.ExecuteScalar<int?>(
            "SELECT MODULE_KORD_ID FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES = @typeId",
            new { typeId });
        if (typeKord != RiferimentiRepository.TypeModuleKord(ownerKord))
            throw ApiException.Validation("typeId", "Il tipo di riferimento non appartiene al modulo indicato");
    }

    private void Validate(IReadOnlyList<RefFieldDef> defs, IReadOnlyList<RefValueIn> values)
    {
        // Duplicates are refused here because the map keyed by field id would otherwise keep only
        // the first value. An empty list reaches the validator as an empty map.
        var map = new Dictionary<int, string?>();
        foreach (var v in values)
            if (!map.TryAdd(v.FieldId, v.Value))
                throw ApiException.Validation("values", "Lo stesso campo del riferimento compare piu volte");

        if (RefValidator.Validate(defs, map) is { } err)
            throw new ApiException(HttpStatusCode.BadRequest, "VALIDATION", err);
    }

    /// <summary>The definitions of a type + whether it is a cross-module (common) one.</summary>
    public virtual (IReadOnlyList<RefFieldDef> Defs, bool Common) LoadDefs(int typeId)
    {
        using var conn = _db.Create();
        // A missing type or any IS_COMMON other than 'Y' counts as not common.
        var common = conn.ExecuteScalar<string>(
            "SELECT IS_COMMON FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES = @typeId", new { typeId }) == "Y";
        // Only active definitions are returned, so values for inactive fields are checked against
        // these definitions only. MIN/MAX arrive as double and become decimal; a null name becomes
        // "".
        var defs = conn.Query(@"
            SELECT ID_EVA_REF_CDATA, EVA_REF_CDATA_TYPE, EVA_REF_CDATA_NAME, OBBLIGATORIO, SOLO_LETTURA, MIN_VALUE, MAX_VALUE
            FROM EVA_REFERENCE_CDATA
            WHERE ID_EVA_REFERENCE_TYPES = @typeId AND ATTIVO = 'Y'", new { typeId })
            .Select(r => ((IDictionary<string, object>)r).AsDict())
            .Select(d => new RefFieldDef(
                Cols.IntOr(d, "ID_EVA_REF_CDATA"), Cols.IntOr(d, "EVA_REF_CDATA_TYPE"),
                Cols.IsY(d, "OBBLIGATORIO"), Cols.IsY(d, "SOLO_LETTURA"),
                Cols.Dbl(d, "MIN_VALUE") is { } mn ? (decimal)mn : null,
                Cols.Dbl(d, "MAX_VALUE") is { } mx ? (decimal)mx : null,
                Cols.Str(d, "EVA_REF_CDATA_NAME") ?? ""))
            .ToList();
        return (defs, common);
    }
}

/// <summary>The version of a riferimento: the header columns in <see cref="HeaderColumns"/>
/// plus, per value table, each value row's field id and value.</summary>
public static class RiferimentoVersion
{
    /// <summary>The header columns that take part in the version, in order.</summary>
    public static readonly IReadOnlyList<string> HeaderColumns = ["ID_FOR_ALL", "ID_CONTATTO"];

    /// <summary>
    /// Tagging each row with its table keeps the same field id and value in two tables from hashing
    /// alike.
    /// </summary>
    private const string TableKey = "#t";   // a key no DB column can carry

    /// <summary>Builds one header row and one row per value, each tagged with its table,
    /// and hashes them with DataVersion. Missing columns count as null.</summary>
    public static string Of(IDictionary<string, object?> header,
                            IEnumerable<(string Table, IDictionary<string, object?> Row)> values)
    {
        var rows = new List<IDictionary<string, object?>>();
        var head = new Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            [TableKey] = "EVA_REFERENCES",
        };
        // Only these header columns feed the version, so changes to other header columns leave it
        // unchanged.
        foreach (var c in HeaderColumns)
            head[c] = header.TryGetValue(c, out var v) ? v : null;
        rows.Add(head);
        foreach (var (table, row) in values)
            rows.Add(new Dictionary<string, object?>(System.StringComparer.Ordinal)
            {
                [TableKey] = table,
                ["ID_EVA_REF_CDATA"] = row.TryGetValue("ID_EVA_REF_CDATA", out var f) ? f : null,
                ["VALUE"] = row.TryGetValue("VALUE", out var v) ? v : null,
            });
        return DataVersion.Of(rows);
    }

    /// <summary>Convenience overload: header + one ref's value rows (empty ⇒ empty set).</summary>
    public static string Of(IDictionary<string, object?> header, int refId,
                            IReadOnlyDictionary<int, List<(string Table, IDictionary<string, object?> Row)>> valuesByRef) =>
        Of(header, valuesByRef.TryGetValue(refId, out var vs) ? vs
            : Enumerable.Empty<(string, IDictionary<string, object?>)>());

    /// <summary>All value rows for a set of refs in one round-trip, bucketed by ref.
    /// With <paramref name="lockRows"/> the rows are read WITH (UPDLOCK, HOLDLOCK) on the
    /// given transaction.</summary>
    public static Dictionary<int, List<(string Table, IDictionary<string, object?> Row)>> ReadValueRows(
        IDbConnection conn, IDbTransaction? tx, IReadOnlyCollection<int> refIds, bool lockRows = false)
    {
        var byRef = new Dictionary<int, List<(string Table, IDictionary<string, object?> Row)>>();
        // Returns with no round-trip for an empty set. A ref with no value rows gets no entry, and
        // the Of overload treats that as an empty set.
        if (refIds.Count == 0) return byRef;
        var hint = lockRows ? " WITH (UPDLOCK, HOLDLOCK)" : "";
        // One batch with one SELECT per table, so the result sets come back in RefValueTables.All
        // order and the loop below can pair each set with its table name.
        var sql = string.Join(";\n", RefValueTables.All.Select(t =>
            $"SELECT ID_EVA_REFERENCES, ID_EVA_REF_CDATA, VALUE FROM {t}{hint} WHERE ID_EVA_REFERENCES IN @refIds"));
        using var multi = conn.QueryMultiple(sql, new { refIds }, tx);
        foreach (var t in RefValueTables.All)
            foreach (var r in multi.Read(true))      // buffered
            {
                var d = ((IDictionary<string, object>)r).AsDict();
                var key = Cols.IntOr(d, "ID_EVA_REFERENCES");
                if (!byRef.TryGetValue(key, out var list)) byRef[key] = list = [];
                list.Add((t, d));
            }
        return byRef;
    }
}
