/*
 * Stores a module's common configuration as link tables: which types of the module may use a
 * reference type (EVA_REF_CLASS_TYPE), which types of its destination module it may point to
 * (EVA_REF_MODULE_TYPE), which types and which users see a custom-data section, and the revision
 * flags. TypesOf maps a module code to its type table, and TypeSelection lists every row of that
 * table with a Selected flag taken from a link query. Version turns those lists into an
 * optimistic-concurrency token. Each save locks the owner row, compares the token, deletes and
 * reinserts the links, and returns a token recomputed inside the same transaction.
 */
using System.Data;
using Dapper;
using Syrilio.Common;

namespace Syrilio.Opzioni;

/// <summary>
/// Common configuration of a module: reference types (origin classes in EVA_REF_CLASS_TYPE,
/// destination types in EVA_REF_MODULE_TYPE), custom-data sections (types in CDATA_MODULE_TYPE,
/// users in CDATA_SECTIONS_PERMESSI) and the ids reserved for their new rows.
/// </summary>
public sealed partial class OpzioniRepository
{
    /// <summary>Type table of a module: the types its records are classified by.</summary>
    private static (string Table, string Id, string Descr)? TypesOf(int kordApp) => kordApp switch
    {
        4 => ("ART_TIPI_ARTICOLO", "ID_TIPO_ARTICOLO", "DESCR_TIPO_ARTICOLO"),
        5 => ("GCF_TIPI_CONTO", "ID_TIPI_CLIFOR", "DESCR_TIPO_CONTO"),
        6 => ("MSQ_FUNZIONI", "ID_FUNZIONE", "DESCR_FUNZIONE"),
        7 => ("PER_TIPI_ANAGR", "ID_TIPO_ANAGR", "DESCR_TIPO_ANAGR"),
        14 => ("EVA_CLASSI_EVENTO", "ID_CLASSE", "DESCR_CLASSE"),
        22 => ("CES_TIPI_CESPITE", "ID_TIPI_INFRSTR", "DESCR_TIPO_CESPITE"),
        23 => ("MAN_TIPI_OPERAZIONI", "ID_TIPO_OPERAZIONE", "DESCR_TIPO_OPERAZIONE"),
        38 => ("PRG_TIPI_PROGETTO", "ID_TIPO_PROGETTO", "DESCR_TIPO_PROGETTO"),
        46 => ("CIT_TIPI_ANAGR", "ID_TIPO_ANAGR", "DESCR_TIPO_ANAGR"),
        _ => null
    };

    /// <summary>Every type of a module, Selected when linked to the owner in the link table.</summary>
    private static List<OpzioniReferenceSelection> TypeSelection(IDbConnection c, int kordApp, string? linkSql, object? param, IDbTransaction? tx = null)
    {
        // An unmapped module code yields an empty list, and callers report it through the separate
        // "no types" flag built from TypesOf.
        if (TypesOf(kordApp) is not { } t) return [];
        // With no link query every type comes back unselected, which is how the candidate lists
        // are built. Table and column names come only from the fixed TypesOf switch.
        var selected = linkSql is null ? "0" : $"CASE WHEN T.{t.Id} IN ({linkSql}) THEN 1 ELSE 0 END";
        // For module 14 with a link query this becomes "SELECT T.ID_CLASSE Id, T.DESCR_CLASSE
        // Description, CASE WHEN T.ID_CLASSE IN (…) THEN 1 ELSE 0 END Selected FROM
        // EVA_CLASSI_EVENTO T ORDER BY T.DESCR_CLASSE".
        return c.Query($"SELECT T.{t.Id} Id, T.{t.Descr} Description, {selected} Selected FROM {t.Table} T ORDER BY T.{t.Descr}", param, tx)
            .Select(r => new OpzioniReferenceSelection(Convert.ToInt32(r.Id), (string?)r.Description ?? "", Convert.ToInt32(r.Selected) == 1)).ToList();
    }

    /// <summary>
    /// Origins are keyed "o" and destinations "d", so the same id on both sides is not confused.
    /// For example, origin 3 selected with destination 3 unselected gives
    /// {o:3,s:true},{d:3,s:false}. Only ids and flags count, so renaming a type leaves the token
    /// unchanged.
    /// </summary>
    private static string Version(IEnumerable<OpzioniReferenceSelection> a, IEnumerable<OpzioniReferenceSelection>? b = null)
        => DataVersion.Of(a.Select(x => (IDictionary<string, object?>)new Dictionary<string, object?> { ["o"] = x.Id, ["s"] = x.Selected })
            .Concat((b ?? []).Select(x => (IDictionary<string, object?>)new Dictionary<string, object?> { ["d"] = x.Id, ["s"] = x.Selected })));

    /// <summary>
    /// Takes the next value of the named sequence in a short transaction of its own and commits at
    /// once, so the id stays used even if the client never saves a row with it.
    /// </summary>
    private int Reserve(string sequence)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        var id = Sequences.NextId(c, tx, sequence);
        tx.Commit();
        return id;
    }

    public int ReserveReferenceTypeId() => Reserve("EVAN_ID_REF_TYP");
    public int ReserveReferenceCdataId() => Reserve("EVAN_ID_REF_CDATA");
    public int ReserveCustomDataSectionId() => Reserve("TABN_ID_COMMON_CD_SEC");
    public int ReserveCustomDataFieldId() => Reserve("TABN_ID_COMMON_CD_FLD");

    public OpzioniData LoadReferenceTypes(OpzioniCatalog.Section section, int moduleKordApp, int sourceKordApp)
        => Load(section);

    /// <summary>
    /// Reads the destination module of the reference type. When no row matches, or KORD_APP is
    /// NULL, the caller's sourceKordApp is used instead.
    /// </summary>
    private static int DestinationKord(IDbConnection c, int referenceTypeId, int fallback, IDbTransaction? tx = null)
        => c.ExecuteScalar<int?>(sql: "SELECT KORD_APP FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", param: new { referenceTypeId }, tx) ?? fallback;

    private static OpzioniReferenceSelections ReferenceSelections(IDbConnection c, int moduleKordApp, int sourceKordApp, int referenceTypeId, IDbTransaction? tx = null)
    {
        // The first flag is true when the owning module has no type table, and the second when the
        // destination module has none.
        var origins = TypeSelection(c, moduleKordApp, "SELECT ID_CLASSE FROM EVA_REF_CLASS_TYPE WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", new { referenceTypeId }, tx);
        var destinations = TypeSelection(c, DestinationKord(c, referenceTypeId, sourceKordApp, tx), "SELECT ID_TIPO FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", new { referenceTypeId }, tx);
        return new OpzioniReferenceSelections(TypesOf(moduleKordApp) is null, TypesOf(DestinationKord(c, referenceTypeId, sourceKordApp, tx)) is null, origins, destinations);
    }

    public OpzioniReferenceSelections LoadReferenceSelections(int moduleKordApp, int sourceKordApp, int referenceTypeId)
    {
        using var c = _db.Create();
        return ReferenceSelections(c, moduleKordApp, sourceKordApp, referenceTypeId);
    }

    public string ReferenceSelectionsVersion(int moduleKordApp, int sourceKordApp, int referenceTypeId)
    {
        var s = LoadReferenceSelections(moduleKordApp, sourceKordApp, referenceTypeId);
        return Version(s.Origins, s.Destinations);
    }

    /// <summary>Selections of a reference type not saved yet: all types, none selected.</summary>
    public OpzioniReferenceSelections LoadReferenceSelectionCandidates(int moduleKordApp, int sourceKordApp)
    {
        using var c = _db.Create();
        // An unsaved reference type has no stored destination yet, so the candidates use
        // sourceKordApp directly.
        return new OpzioniReferenceSelections(TypesOf(moduleKordApp) is null, TypesOf(sourceKordApp) is null,
            TypeSelection(c, moduleKordApp, null, null), TypeSelection(c, sourceKordApp, null, null));
    }

    /// <summary>Replaces the origin and destination links; returns the new version.</summary>
    public string SaveReferenceSelections(int moduleKordApp, int sourceKordApp, int referenceTypeId, OpzioniReferenceSelectionWrite write, string? expectedVersion)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // The reference type row is locked and the result discarded. When no row matches, nothing
        // is locked.
        c.Execute(sql: "SELECT 1 FROM EVA_REFERENCE_TYPES WITH (UPDLOCK,HOLDLOCK) WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", param: new { referenceTypeId }, tx);
        // The before-state is read under the lock and in the transaction, so the comparison and
        // the writes see the same data.
        var before = ReferenceSelections(c, moduleKordApp, sourceKordApp, referenceTypeId, tx);
        if (expectedVersion is not null && DataVersion.IsStale(expectedVersion, Version(before.Origins, before.Destinations)))
            throw ApiException.Conflict("Le selezioni sono state modificate da un altro utente");
        c.Execute(sql: "DELETE FROM EVA_REF_CLASS_TYPE WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", param: new { referenceTypeId }, tx);
        // Dapper runs the INSERT once per element. Distinct avoids duplicate link rows, and an
        // empty or null id list leaves no links.
        c.Execute(sql: "INSERT INTO EVA_REF_CLASS_TYPE (ID_EVA_REFERENCE_TYPES, ID_CLASSE) VALUES (@referenceTypeId, @id)",
            param: (write.OriginIds ?? []).Distinct().Select(id => new { referenceTypeId, id }), tx);
        c.Execute(sql: "DELETE FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES=@referenceTypeId", param: new { referenceTypeId }, tx);
        c.Execute(sql: "INSERT INTO EVA_REF_MODULE_TYPE (ID_EVA_REFERENCE_TYPES, ID_TIPO) VALUES (@referenceTypeId, @id)",
            param: (write.DestinationIds ?? []).Distinct().Select(id => new { referenceTypeId, id }), tx);
        // The returned token covers only ids present in the type tables. Ids absent from them are
        // stored but do not change it.
        var after = ReferenceSelections(c, moduleKordApp, sourceKordApp, referenceTypeId, tx);
        tx.Commit();
        return Version(after.Origins, after.Destinations);
    }

    /// <summary>Deletes a reference type with its links and custom-data fields.</summary>
    public void DeleteReferenceType(OpzioniCatalog.Section section, int moduleKordApp, OpzioniWrite write)
    {
        // The key is read from the first key column of the section, taken from Key when present
        // and from Values otherwise.
        var id = Clr(write.Key ?? write.Values)[section.KeyColumns[0]];
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // All four deletes run as one batch in one transaction. The links and custom-data rows are
        // removed by id alone, while the type row itself goes only when it belongs to
        // moduleKordApp.
        c.Execute(sql: """
            DELETE FROM EVA_REF_CLASS_TYPE WHERE ID_EVA_REFERENCE_TYPES=@id;
            DELETE FROM EVA_REF_MODULE_TYPE WHERE ID_EVA_REFERENCE_TYPES=@id;
            DELETE FROM EVA_REFERENCE_CDATA WHERE ID_EVA_REFERENCE_TYPES=@id;
            DELETE FROM EVA_REFERENCE_TYPES WHERE ID_EVA_REFERENCE_TYPES=@id AND MODULE_KORD_ID=@moduleKordApp;
            """, param: new { id, moduleKordApp }, tx);
        tx.Commit();
    }

    private static OpzioniCustomDataTypes CustomDataTypes(IDbConnection c, int moduleKordApp, int sectionId, IDbTransaction? tx = null)
        => new(TypesOf(moduleKordApp) is null,
            TypeSelection(c, moduleKordApp, "SELECT ID_TIPO FROM CDATA_MODULE_TYPE WHERE ID_CDATA_SEC=@sectionId", new { sectionId }, tx));

    public OpzioniCustomDataTypes LoadCustomDataTypes(int moduleKordApp, int sectionId)
    {
        using var c = _db.Create();
        return CustomDataTypes(c, moduleKordApp, sectionId);
    }

    public string CustomDataTypesVersion(int moduleKordApp, int sectionId) => Version(LoadCustomDataTypes(moduleKordApp, sectionId).Types);

    public OpzioniCustomDataTypes LoadCustomDataTypeCandidates(int moduleKordApp)
    {
        using var c = _db.Create();
        return new OpzioniCustomDataTypes(TypesOf(moduleKordApp) is null, TypeSelection(c, moduleKordApp, null, null));
    }

    public string SaveCustomDataTypes(int moduleKordApp, int sectionId, OpzioniCustomDataTypesWrite write, string? expectedVersion)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        // The section row is locked first, so concurrent saves of the same section run one after
        // another until commit.
        c.Execute(sql: "SELECT 1 FROM CDATA_SECTIONS WITH (UPDLOCK,HOLDLOCK) WHERE ID_CDATA_SEC=@sectionId", param: new { sectionId }, tx);
        if (expectedVersion is not null && DataVersion.IsStale(expectedVersion, Version(CustomDataTypes(c, moduleKordApp, sectionId, tx).Types)))
            throw ApiException.Conflict("I tipi della sezione sono stati modificati da un altro utente");
        c.Execute(sql: "DELETE FROM CDATA_MODULE_TYPE WHERE ID_CDATA_SEC=@sectionId", param: new { sectionId }, tx);
        c.Execute(sql: "INSERT INTO CDATA_MODULE_TYPE (ID_CDATA_SEC, ID_TIPO) VALUES (@sectionId, @id)",
            param: (write.TypeIds ?? []).Distinct().Select(id => new { sectionId, id }), tx);
        // The token is recomputed before commit, so it describes exactly the links written above.
        var version = Version(CustomDataTypes(c, moduleKordApp, sectionId, tx).Types);
        tx.Commit();
        return version;
    }

    /// <summary>
    /// Lists only active users, with Selected cast to bit so Dapper maps it to bool. Links held by
    /// inactive users are not shown and do not affect the token.
    /// </summary>
    private static List<OpzioniSectionPermission> SectionPermissions(IDbConnection c, int sectionId, IDbTransaction? tx = null)
        => c.Query<OpzioniSectionPermission>(sql: """
            SELECT U.ID_UTENTE Id, ISNULL(U.DESCR_UTENTE,'') Description, ISNULL(R.DESCR_REPARTO,'') Department,
            CAST(CASE WHEN EXISTS(SELECT 1 FROM CDATA_SECTIONS_PERMESSI P WHERE P.ID_CDATA_SEC=@sectionId AND P.ID_UTENTE=U.ID_UTENTE) THEN 1 ELSE 0 END AS bit) Selected
            FROM NGT_UTENTI U LEFT JOIN NGT_REPARTI R ON R.ID_REPARTO=U.ID_REPARTO
            WHERE U.ATTIVO='Y' ORDER BY U.DESCR_UTENTE
            """, param: new { sectionId }, tx).ToList();

    /// <summary>
    /// Reuses Version by treating each user as an unnamed selection keyed "o".
    /// </summary>
    private static string PermissionsVersion(IEnumerable<OpzioniSectionPermission> p)
        => Version(p.Select(x => new OpzioniReferenceSelection(x.Id, "", x.Selected)));

    public IReadOnlyList<OpzioniSectionPermission> LoadSectionPermissions(int moduleKordApp, int sectionId)
    {
        using var c = _db.Create();
        return SectionPermissions(c, sectionId);
    }

    public string SectionPermissionsVersion(int sectionId)
    {
        using var c = _db.Create();
        return PermissionsVersion(SectionPermissions(c, sectionId));
    }

    public string SaveSectionPermissions(int moduleKordApp, int sectionId, OpzioniSectionPermissionsWrite write, string? expectedVersion)
    {
        using var c = _db.Create();
        c.Open();
        using var tx = c.BeginTransaction();
        c.Execute(sql: "SELECT 1 FROM CDATA_SECTIONS WITH (UPDLOCK,HOLDLOCK) WHERE ID_CDATA_SEC=@sectionId", param: new { sectionId }, tx);
        if (expectedVersion is not null && DataVersion.IsStale(expectedVersion, PermissionsVersion(SectionPermissions(c, sectionId, tx))))
            throw ApiException.Conflict("I permessi della sezione sono stati modificati da un altro utente");
        // The delete removes the links of inactive users too, and they come back only if their ids
        // are in UserIds.
        c.Execute(sql: "DELETE FROM CDATA_SECTIONS_PERMESSI WHERE ID_CDATA_SEC=@sectionId", param: new { sectionId }, tx);
        c.Execute(sql: "INSERT INTO CDATA_SECTIONS_PERMESSI (ID_CDATA_SEC, ID_UTENTE) VALUES (@sectionId, @id)",
            param: (write.UserIds ?? []).Distinct().Select(id => new { sectionId, id }), tx);
        var version = PermissionsVersion(SectionPermissions(c, sectionId, tx));
        tx.Commit();
        return version;
    }

    /// <summary>Revision (history) of a module's reference and custom data, one flag per module.</summary>
    private OpzioniReferenceRevision LoadRevision(string column, int moduleKordApp)
    {
        using var c = _db.Create();
        // True only when the stored value, trimmed, equals "Y" in any case. A missing row or a
        // NULL gives false. The column name is one of the two constants passed by the public
        // wrappers.
        return new OpzioniReferenceRevision(c.ExecuteScalar<string?>(sql: $"SELECT {column} FROM CDATA_REVISIONI_OPTIONS WHERE KORD_APP=@moduleKordApp", param: new { moduleKordApp })?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true);
    }

    private void SaveRevision(string column, int moduleKordApp, bool enabled)
    {
        using var c = _db.Create();
        // Upsert: when the UPDATE matches no row, @@ROWCOUNT is 0 and the row is inserted. For
        // example, enabling module 14 with no row inserts (14,'Y').
        c.Execute(sql: $"""
            UPDATE CDATA_REVISIONI_OPTIONS SET {column}=@flag WHERE KORD_APP=@moduleKordApp;
            IF @@ROWCOUNT=0 INSERT INTO CDATA_REVISIONI_OPTIONS (KORD_APP,{column}) VALUES (@moduleKordApp,@flag)
            """, param: new { moduleKordApp, flag = enabled ? "Y" : "N" });
    }

    public OpzioniReferenceRevision LoadReferenceRevision(int moduleKordApp) => LoadRevision("REFCDATA_HIST", moduleKordApp);
    public void SaveReferenceRevision(int moduleKordApp, bool enabled) => SaveRevision("REFCDATA_HIST", moduleKordApp, enabled);
    public OpzioniReferenceRevision LoadCustomDataRevision(int moduleKordApp) => LoadRevision("CDATA_HIST", moduleKordApp);
    public void SaveCustomDataRevision(int moduleKordApp, bool enabled) => SaveRevision("CDATA_HIST", moduleKordApp, enabled);
}
