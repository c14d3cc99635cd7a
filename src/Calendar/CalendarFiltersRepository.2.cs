using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Calendar;

/// <summary>Filtri salvati del calendario in <c>DIS_OPTIONS_WEB</c> — keep
/// <c>options/Options_manager.php</c> + <c>menu/add_filter.php</c>. I filtri sono righe di
/// <c>DIS_OPTIONS_WEB</c> con <c>IS_FILTER = 'Y'</c> e <c>DESCR_FILTER</c> valorizzato, il cui
/// <c>OPTIONS_JSON</c> è identico a quello della configurazione corrente: la stessa forma del
/// <c>$_SESSION['options']</c> del PHP. Caricare un filtro sostituisce quelle opzioni.</summary>
public sealed class CalendarFiltersRepository
{
    private readonly IDbConnectionFactory _db;

    public CalendarFiltersRepository(IDbConnectionFactory db) => _db = db;

    public IReadOnlyList<CalendarFilter> List(int userId)
    {
        using var conn = _db.Create();
        return conn.Query<CalendarFilter>("""
            SELECT ID_OPTION AS Id, DESCR_FILTER AS Nome
            FROM DIS_OPTIONS_WEB
            WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER IS NOT NULL
            ORDER BY DESCR_FILTER
            """, new { userId }).AsList();
    }

    /// <summary>Snapshot delle opzioni salvate da un filtro, o null se non è dell'utente (le opzioni
    /// del filtro diventano la configurazione live, PHP caricaFiltro).</summary>
    public CalendarOptions? Snapshot(int userId, int id)
    {
        using var conn = _db.Create();
        // The user id in the WHERE clause scopes the filter to its owner; a missing row gives
        // null.
        var json = conn.QuerySingleOrDefault<string>("""
            SELECT OPTIONS_JSON FROM DIS_OPTIONS_WEB
            WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'
            """, new { id, userId });
        return json is null ? null : CalendarOptions.FromJson(json);
    }

    /// <summary>Salva le opzioni <em>correnti</em> come nuovo filtro (PHP: ignora il
    /// <c>$_SESSION['options']['filtro']</c> del client e legge quello di sessione). Nomi unici per utente.</summary>
    public int SaveAs(int userId, string nome, CalendarOptions options)
    {
        var name = Validate(nome);
        using var conn = _db.Create();
        // The snapshot is normalized before storing, so the comparison that marks a filter dirty
        // works on the same shape.
        var json = CalendarFilterState.Normalize(options).ToJson();
        // Names are compared after trimming; the check and the insert are separate statements, so
        // two concurrent saves with the same name can both pass the check.
        var duplicate = conn.ExecuteScalar<int?>("""
            SELECT TOP 1 ID_OPTION FROM DIS_OPTIONS_WEB WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER = @name
            """, new { userId, name });
        if (duplicate is not null)
            throw ApiException.Validation("nome", "Esiste già un filtro con questo nome.");
        // OUTPUT returns the new identity within the same statement, giving the id that becomes
        // the applied filter.
        return conn.ExecuteScalar<int>("""
            INSERT INTO DIS_OPTIONS_WEB (ID_UTENTE, IS_FILTER, DESCR_FILTER, OPTIONS_JSON)
            OUTPUT INSERTED.ID_OPTION
            VALUES (@userId, 'Y', @name, @json)
            """, new { userId, name, json });
    }

    /// <summary>PHP <c>modoficaFiltro()</c>: bool del <c>reload</c>. Mai vuoto, mai un nome già in uso
    /// dall'utente.</summary>
    public bool Rename(int userId, int id, string nome)
    {
        var name = Validate(nome);
        using var conn = _db.Create();
        // The row being renamed is excluded, so renaming a filter to its own name is not a
        // duplicate.
        var duplicate = conn.ExecuteScalar<int?>("""
            SELECT TOP 1 ID_OPTION FROM DIS_OPTIONS_WEB
            WHERE ID_UTENTE = @userId AND IS_FILTER = 'Y' AND DESCR_FILTER = @name AND ID_OPTION <> @id
            """, new { userId, name, id });
        if (duplicate is not null)
            throw ApiException.Validation("nome", "Esiste già un filtro con questo nome.");
        // The duplicate check runs before the existence check, so a duplicate name on a missing id
        // gives a validation error, not false.
        return conn.Execute("""
            UPDATE DIS_OPTIONS_WEB SET DESCR_FILTER = @name, UPDATED_AT = GETDATE()
            WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'
            """, new { id, userId, name }) > 0;
    }

    /// <summary>PHP <c>cancellaFiltroOption()</c>: se il filtro è applicato lo sgancia (il nome sparisce
    /// nei chip) e azzera il filtro applicato nella configurazione corrente.</summary>
    public bool Delete(int userId, int id)
    {
        using var conn = _db.Create();
        var deleted = conn.Execute(
            "DELETE FROM DIS_OPTIONS_WEB WHERE ID_OPTION = @id AND ID_UTENTE = @userId AND IS_FILTER = 'Y'",
            new { id, userId }) > 0;
        // Nothing is deleted for someone else's filter or an unknown id, and the live options stay
        // untouched.
        if (!deleted) return false;
        var current = CalendarOptionsRepository.LoadOn(conn, userId);
        // Only when the deleted filter was the applied one is the live row (IS_FILTER 'N')
        // rewritten with FiltroId null; the other options are kept.
        if (current.FiltroId == id)
            conn.Execute(
                "UPDATE DIS_OPTIONS_WEB SET OPTIONS_JSON = @json, UPDATED_AT = GETDATE() WHERE ID_UTENTE = @userId AND IS_FILTER = 'N'",
                new { userId, json = (current with { FiltroId = null }).ToJson() });
        return true;
    }

    private static string Validate(string nome)
    {
        // Surrounding spaces are removed before the checks, so "  a " is stored as "a"; 100 is the
        // limit after trimming.
        var trimmed = (nome ?? "").Trim();
        if (trimmed.Length == 0)
            throw ApiException.Validation("nome", "Il nome del filtro è obbligatorio.");
        if (trimmed.Length > 100)
            throw ApiException.Validation("nome", "Il nome del filtro non può superare 100 caratteri.");
        return trimmed;
    }
}

public sealed record CalendarFilter(int Id, string Nome);
