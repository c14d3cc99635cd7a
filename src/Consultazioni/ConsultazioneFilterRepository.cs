using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Consultazioni;

/// <summary>
/// Mine is true when the row's owner equals the requesting user; shared rows from others come back
/// with Mine false.
/// </summary>
public sealed record SavedFilter(int Id, string Name, bool Shared, bool Mine);

// Forma stretta per le scritture. Il Controller legge il corpo dalla stessa forma.
public sealed record SavedFilterWrite(string? Name, bool Shared, string? FilterJson);

// Il contenuto di un filtro salvato: il tab e il FilterJson.
public sealed record SavedFilterContent(string TabId, string FilterJson);

// Rinomina sola: nessun valore del filtro passa di qua; il controllo unicità lo fa la repository.
public sealed record RenameFilterWrite(string? Name);

// === CONSULTAZIONI: FILTRI SALVATI ===
// Persistenza dei filtri di ricerca delle viste di consultazione. Un filtro è salvato per
// (modulo kord, scope TAB_ID).
public class ConsultazioneFilterRepository(IDbConnectionFactory db)
{
    // KORD delle consultazioni col contesto a elemento: Eventi (14) ed Altre anagrafiche (22).
    private const int AltreAnagraficheKord = 22;   // 'Altre anagrafiche'
    private const int EventiKord = 14;             // 'Eventi'

    /// <summary>
    /// Stored TAB_ID values starting with this prefix carry a sub-module number, or "all" when none
    /// was given.
    /// </summary>
    internal const string SubModuleScopePrefix = "@subset:";
    private const string PickScopePrefix = "@pick";
    internal const string PickPrefixLike = PickScopePrefix + "%";

    // Lo scope di scrittura: in Eventi/Altre anagrafiche '@subset:N' (o '@subset:all' senza
    // sottomodulo), altrove ''; col pick si antepone '@pick'.
    internal static string StorageScope(int kord, int? subModuleId, bool pick = false)
    {
        // With pick set the prefix goes first: kord 14, sub-module 5 gives "@pick@subset:5", and
        // kord 3 gives "@pick".
        var prefix = pick ? PickScopePrefix : "";
        // Invariant formatting keeps the number plain ASCII so SubModuleOf can parse it back; a
        // null sub-module gives "@subset:all".
        var scope = UsesSubModuleScope(kord)
            ? SubModuleScopePrefix + (subModuleId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "all") : "";
        return prefix + scope;
    }

    internal static bool UsesSubModuleScope(int kord) => kord is EventiKord or AltreAnagraficheKord;

    // Se lo scope sia filtrato (si legge solo il proprio) oppure no (vedi tutti i filtri del
    // modulo): il pick, o un modulo con sottomoduli.
    internal static bool ScopeIsFiltered(int kord, bool pick) => pick || UsesSubModuleScope(kord);

    /// <summary>
    /// Every method checks this first, so a database without the FILTER_JSON column yields an empty
    /// list, null, a no-op or a validation error instead of a SQL failure.
    /// </summary>
    internal static bool TableExists(System.Data.IDbConnection conn)
        => SchemaColumns.Has(conn, "QW_CONSULT_FILTERS", "FILTER_JSON");

    // Il tab id che il client vede: gli scope interni ('@subset:N', '@pick…') diventano ''.
    internal static string LegacyTabId(string storedTabId) =>
        (storedTabId.StartsWith(SubModuleScopePrefix, StringComparison.Ordinal) || IsPickScope(storedTabId))
            ? "" : storedTabId;

    // Lo scope del pick.
    internal static bool IsPickScope(string storedTabId) => storedTabId.StartsWith(PickScopePrefix, StringComparison.Ordinal);

    // Il sottomodulo dallo scope, null se lo scope non è un '@subset:N'.
    // NumberStyles.None e InvariantCulture: 'tab_id' è un numero ASCII atteso, non un input localizzato.
    internal static int? SubModuleOf(string? storedTabId)
        => storedTabId is not null && storedTabId.StartsWith(SubModuleScopePrefix, StringComparison.Ordinal)
              && int.TryParse(storedTabId[SubModuleScopePrefix.Length..],
                              System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture,
                              out var n)
            ? n : null;

    /// <summary>
    /// Returns the user's own filters plus those shared by others, ordered by IS_SHARED and then
    /// name.
    /// </summary>
    public virtual IReadOnlyList<SavedFilter> List(int userId, int kord, int? subModuleId = null, bool pick = false)
    {
        using var conn = db.Create();
        if (!TableExists(conn)) return [];
        var scope = StorageScope(kord, subModuleId, pick);
        // When the scope is not filtered, TAB_ID is ignored and all non-pick filters of the module
        // are listed, whatever their stored tab.
        var scoped = ScopeIsFiltered(kord, pick);
        // Fuori dal pick i filtri '@pick…' non entrano nella lista.
        var rows = conn.Query(@"SELECT ID_CONSULT_FILTER, DESCR_FILTER, IS_SHARED, ID_UTENTE
FROM QW_CONSULT_FILTERS
WHERE KORD = @kord
  AND (@scoped = 0 OR TAB_ID = @scope)
  AND (@pick = 1 OR TAB_ID NOT LIKE @pickPrefix)
  AND (ID_UTENTE = @userId OR IS_SHARED = 'Y')
ORDER BY IS_SHARED, DESCR_FILTER", new { userId, kord, scope, scoped, pick, pickPrefix = PickPrefixLike });

        // A missing ID or owner becomes 0 and a missing name becomes "", so a row never breaks the
        // list.
        return rows.Select(r => ((IDictionary<string, object>)r).AsDict()).Select(r => new SavedFilter(
            Id:     Cols.IntOr(r, "ID_CONSULT_FILTER", 0),
            Name:   Cols.Str(r, "DESCR_FILTER") ?? "",
            Shared: Cols.IsY(r, "IS_SHARED"),
            Mine:   Cols.IntOr(r, "ID_UTENTE", 0) == userId
        )).ToList();
    }

    /// <summary>
    /// Uses the same visibility rules as List, so an id outside the caller's scope or owned by
    /// someone else and unshared returns null.
    /// </summary>
    public virtual SavedFilterContent? Load(int userId, int kord, int id, int? subModuleId = null, bool pick = false)
    {
        using var conn = db.Create();
        if (!TableExists(conn)) return null;
        var scope = StorageScope(kord, subModuleId, pick);
        var scoped = ScopeIsFiltered(kord, pick);
        var r = conn.QuerySingleOrDefault(@"SELECT TAB_ID, FILTER_JSON FROM QW_CONSULT_FILTERS
WHERE ID_CONSULT_FILTER = @id AND KORD = @kord
  AND (@scoped = 0 OR TAB_ID = @scope)
  AND (@pick = 1 OR TAB_ID NOT LIKE @pickPrefix)
  AND (ID_UTENTE = @userId OR IS_SHARED = 'Y')", new { userId, kord, id, scope, scoped, pick, pickPrefix = PickPrefixLike });
        if (r is null) return null;
        var d = ((IDictionary<string, object>)r).AsDict();
        // The internal scope is hidden from the client, and a null FILTER_JSON is returned as
        // "{}".
        return new SavedFilterContent(LegacyTabId(Cols.Str(d, "TAB_ID") ?? ""), Cols.Str(d, "FILTER_JSON") ?? "{}");
    }

    // Salva (o aggiorna) un filtro; ritorna l'ID del filtro salvato.
    public virtual int Save(int userId, int kord, SavedFilterWrite write, int? subModuleId = null, bool pick = false)
    {
        // A null name is treated as empty and rejected, and the length check runs after trimming.
        var name = (write.Name ?? "").Trim();
        if (name.Length == 0) throw ApiException.Validation("nome", "Il nome del filtro è obbligatorio.");
        if (name.Length > 100) throw ApiException.Validation("nome", "Il nome del filtro è troppo lungo (max 100).");

        using var conn = db.Create();
        if (!TableExists(conn)) throw ApiException.Validation("filtri", "I filtri salvati non sono disponibili: manca la tabella QW_CONSULT_FILTERS (script 984).");

        // An existing filter is matched by name within the same scope rules, so a pick filter and
        // a normal one with the same name stay separate.
        var scope = StorageScope(kord, subModuleId, pick);
        var scoped = ScopeIsFiltered(kord, pick);
        // Sovrascrittura del proprio filtro con lo stesso nome (e scope, se filtrato); se esiste
        // uno omonimo condiviso da altri, viene creato comunque un filtro personale.
        var existingId = conn.QuerySingleOrDefault<int?>(@"SELECT TOP (1) ID_CONSULT_FILTER FROM QW_CONSULT_FILTERS
WHERE ID_UTENTE = @userId AND KORD = @kord AND DESCR_FILTER = @name
  AND (@scoped = 0 OR TAB_ID = @scope)
  AND (@pick = 1 OR TAB_ID NOT LIKE @pickPrefix)
ORDER BY CASE WHEN TAB_ID = @scope THEN 0 ELSE 1 END, ID_CONSULT_FILTER", new { userId, kord, name, scope, scoped, pick, pickPrefix = PickPrefixLike });

        if (existingId.HasValue)
        {
            // The name and scope of the matched row stay as they are; only content, sharing and
            // modification date change.
            var id = existingId.Value;
            conn.Execute(@"UPDATE QW_CONSULT_FILTERS
SET FILTER_JSON = @json, IS_SHARED = @shared, DATA_ULTIMA_MOD = GETDATE()
WHERE ID_CONSULT_FILTER = @id",
                new { id, json = write.FilterJson, shared = write.Shared ? "Y" : "N" });
            return id;
        }

        // A new row stores the computed scope, never the client's tab id.
        return conn.QuerySingle<int>(@"INSERT INTO QW_CONSULT_FILTERS (ID_UTENTE, KORD, TAB_ID, DESCR_FILTER, IS_SHARED, FILTER_JSON)
OUTPUT INSERTED.ID_CONSULT_FILTER
VALUES (@userId, @kord, @scope, @name, @shared, @json)",
            new { userId, kord, scope, name, shared = write.Shared ? "Y" : "N", json = write.FilterJson });
    }

    // Rinomina.
    public virtual void Rename(int userId, int kord, int id, string? newName, int? subModuleId = null, bool pick = false)
    {
        // Uses the same name rules as Save, checked before any database access.
        var name = (newName ?? "").Trim();
        if (name.Length == 0) throw ApiException.Validation("nome", "Il nome del filtro è obbligatorio.");
        if (name.Length > 100) throw ApiException.Validation("nome", "Il nome del filtro è troppo lungo (max 100).");

        using var conn = db.Create();
        // Unlike Save, a missing table makes rename a silent no-op instead of an error.
        if (!TableExists(conn)) return;
        var scope = StorageScope(kord, subModuleId, pick);
        var scoped = ScopeIsFiltered(kord, pick);
        // Due filtri propri devono avere nome distinto nello stesso scope.
        var dup = conn.QuerySingleOrDefault<int?>(@"SELECT TOP (1) f.ID_CONSULT_FILTER
              FROM QW_CONSULT_FILTERS f
                INNER JOIN QW_CONSULT_FILTERS me ON me.ID_CONSULT_FILTER = @id
                  AND me.ID_UTENTE = @userId AND me.KORD = @kord
                  AND (@scoped = 0 OR me.TAB_ID = @scope)
                  AND (@pick = 1 OR me.TAB_ID NOT LIKE @pickPrefix)
              WHERE f.ID_UTENTE = @userId AND f.KORD = me.KORD
                AND (@scoped = 0 OR f.TAB_ID = me.TAB_ID)
                AND (@pick = 1 OR f.TAB_ID NOT LIKE @pickPrefix)
                AND f.DESCR_FILTER = @name AND f.ID_CONSULT_FILTER <> @id",
            new { id, userId, kord, scope, scoped, name, pick, pickPrefix = PickPrefixLike });
        // The duplicate check joins on the caller's own row, so an id that is not theirs finds
        // nothing here and fails later at the update with "not found".
        if (dup.HasValue) throw ApiException.Validation("nome", "Esiste già un filtro con questo nome in questo modulo.");

        var n = conn.Execute(@"UPDATE QW_CONSULT_FILTERS SET DESCR_FILTER = @name, DATA_ULTIMA_MOD = GETDATE()
              WHERE ID_CONSULT_FILTER = @id AND ID_UTENTE = @userId AND KORD = @kord
                AND (@scoped = 0 OR TAB_ID = @scope)
                AND (@pick = 1 OR TAB_ID NOT LIKE @pickPrefix)",
            new { id, userId, kord, scope, scoped, name, pick, pickPrefix = PickPrefixLike });
        // Zero affected rows covers both an unknown id and someone else's filter, so the two cases
        // give the same message.
        if (n == 0) throw ApiException.Validation("filtro", "Filtro non trovato, o non sei tu ad averlo creato.");
    }

    // Cancellazione del proprio filtro.
    public virtual void Delete(int userId, int kord, int id, int? subModuleId = null, bool pick = false)
    {
        using var conn = db.Create();
        // Deletion is limited to the caller's own rows in the same scope; a shared filter from
        // another user cannot be deleted and raises "not found".
        if (!TableExists(conn)) return;
        var scope = StorageScope(kord, subModuleId, pick);
        var scoped = ScopeIsFiltered(kord, pick);
        var n = conn.Execute(@"DELETE FROM QW_CONSULT_FILTERS
              WHERE ID_CONSULT_FILTER = @id AND ID_UTENTE = @userId AND KORD = @kord
                AND (@scoped = 0 OR TAB_ID = @scope)
                AND (@pick = 1 OR TAB_ID NOT LIKE @pickPrefix)",
            new { id, userId, kord, scope, scoped, pick, pickPrefix = PickPrefixLike });
        if (n == 0) throw ApiException.Validation("filtro", "Filtro non trovato, o non sei tu ad averlo creato.");
    }
}
