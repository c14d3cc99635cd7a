/*
 * Stores named calendar views as rows of DIS_OPTIONS_WEB with IS_FILTER = 'Y', each holding a JSON
 * copy of CalendarOptions and a name unique per user; the user's live options sit in the same
 * table with IS_FILTER = 'N'. Every statement filters on ID_UTENTE, so an id belonging to another
 * user behaves as absent. Names are trimmed and checked by Validate before SaveAs and Rename look
 * for a clash. Delete clears the live options' FiltroId when it pointed at the removed view.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>
/// Calendar view filters: named calendar option sets, one
/// DIS_OPTIONS_WEB row per filter, owned by (and private to) one EFFECTIVE
/// account. A child sees only the views of the admin whose account it
/// browses in under Gestione utenti → Switch user.
/// </summary>
public sealed class CalendarFiltersRepository(IDbConnectionFactory db)
{
    private readonly IDbConnectionFactory _db = db;

    public IReadOnlyList<CalendarFilter> List(int userId)
    {
        using var conn = _db.Create();
        // Rows with a null name are left out even when flagged as views, and the results are
        // sorted by name.
        return conn.Query<CalendarFilter>(@"
            SELECT ID_OPTION AS Id, DESCR_FILTER AS Nome
            FROM DIS_OPTIONS_WEB
            WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER IS NOT NULL
            ORDER BY DESCR_FILTER", new { userId }).AsList();
    }

    /// <summary>The snapshot stored in a view, or null when the id is not one
    /// of this user's views.</summary>
    public CalendarOptions? Snapshot(int userId, int id)
    {
        using var conn = _db.Create();
        var json = conn.QuerySingleOrDefault<string>(
            "SELECT OPTIONS_JSON FROM DIS_OPTIONS_WEB WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'",
            new { id, userId });
        return json is null ? null : CalendarOptions.FromJson(json);
    }

    /// <summary>Captures the current view state under a name. The stored
    /// snapshot carries no working set (filtroId), so applying a view never
    /// pins the user at another one. Returns the new view's id.</summary>
    public int SaveAs(int userId, string nome, CalendarOptions options)
    {
        var name = Validate(nome);
        using var conn = _db.Create();
        // Normalize runs before serialising, so the stored snapshot is the normalised form rather
        // than the live options as passed.
        var stored = CalendarFilterState.Normalize(options).ToJson();
        // The clash check compares the trimmed name exactly as the column's collation does, so
        // case sensitivity follows the database.
        var taken = conn.ExecuteScalar<int?>(
            "SELECT TOP 1 ID_OPTION FROM DIS_OPTIONS_WEB WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER = @name",
            new { userId, name });
        if (taken is not null)
            throw ApiException.Validation("nome", "Esiste già un filtro con questo nome.");
        // OUTPUT INSERTED.ID_OPTION returns the generated key from the insert itself; that key
        // becomes the view's id.
        return conn.ExecuteScalar<int>(@"
            INSERT INTO DIS_OPTIONS_WEB (ID_UTENTE, IS_FILTER, DESCR_FILTER, OPTIONS_JSON)
            OUTPUT INSERTED.ID_OPTION
            VALUES (@userId, 'Y', @name, @json)",
            new { userId, name, json = stored });
    }

    public bool Rename(int userId, int id, string nome)
    {
        // Validation runs before any query, so an empty or over-long name throws even for an id
        // that does not exist.
        var name = Validate(nome);
        using var conn = _db.Create();
        // Renaming to the very same name is a no-op, not a conflict: the view
        // already bears that name, and the exclusion below keeps it out of
        // its own conflict check.
        var taken = conn.ExecuteScalar<int?>(@"
            SELECT TOP 1 ID_OPTION FROM DIS_OPTIONS_WEB
            WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER = @name AND ID_OPTION <> @id",
            new { userId, name, id });
        if (taken is not null)
            throw ApiException.Validation("nome", "Esiste già un filtro con questo nome.");
        // A zero row count means the id is not one of this user's views, which the controller
        // turns into 404.
        var updated = conn.Execute(@"
            UPDATE DIS_OPTIONS_WEB SET DESCR_FILTER = @name, UPDATED_AT = GETDATE()
            WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'",
            new { id, userId, name });
        return updated > 0;
    }

    /// <summary>Deleting the view's row is all it takes: the dirty check
    /// is a comparison against that row itself, so once it is gone no view
    /// can match the live options and the user naturally lands on a
    /// non-dirty working set. The detachment below is bookkeeping
    /// only, so a reload never reaches back for the deleted view.</summary>
    public bool Delete(int userId, int id)
    {
        using var conn = _db.Create();
        var deleted = conn.Execute(
            "DELETE FROM DIS_OPTIONS_WEB WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'",
            new { id, userId }) > 0;
        // Nothing was deleted, so the live options are left untouched.
        if (!deleted) return false;
        // LoadOn reuses the already open connection to read the live options.
        var live = CalendarOptionsRepository.LoadOn(conn, userId);
        // Only the live row's JSON is rewritten, with FiltroId cleared and every other option
        // kept.
        if (live.FiltroId == id)
            conn.Execute(
                "UPDATE DIS_OPTIONS_WEB SET OPTIONS_JSON = @json, UPDATED_AT = GETDATE() WHERE ID_UTENTE = @userId AND IS_FILTER = 'N'",
                new { userId, json = (live with { FiltroId = null }).ToJson() });
        return true;
    }

    private static string Validate(string? nome)
    {
        // Trimming happens before the length checks, so "  ab  " becomes "ab" and the 100 limit
        // counts the trimmed string's UTF-16 units.
        var n = (nome ?? "").Trim();
        if (n.Length == 0) throw ApiException.Validation("nome", "Il nome del filtro è obbligatorio.");
        if (n.Length > 100) throw ApiException.Validation("nome", "Il nome del filtro non può superare 100 caratteri.");
        return n;
    }
}

/// <summary>A named calendar option set (DIS_OPTIONS_WEB IS_FILTER = 'Y').</summary>
public sealed record CalendarFilter(int Id, string Nome);
