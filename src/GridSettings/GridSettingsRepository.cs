/*
 * Keeps one JSON layout string per user and grid key in QW_GRIDSETTINGS, using Dapper over
 * connections from the injected factory. Load, Save and Delete each open their own connection and
 * first check that the table exists. If it does not, Load returns null and the other two do
 * nothing. Load and Delete share the key predicate and argument object, and Save's MERGE matches
 * on the same columns, so all three address the same row.
 */
using Dapper;
using System.Data;

namespace Syrilio.GridSettings;

/// <summary>
/// Chiave dell'impostazione di una griglia.
/// </summary>
public sealed record GridKey(int KordApp, string FormName, string GridViewName, int? IdSubsetModule);

/// <summary>
/// Persistenza della configurazione delle griglie (QW_GRIDSETTINGS): ultimo stato
/// di layout, un JSON per utente e per griglia. Graceful se la tabella manca (null =
/// nessuna configurazione salvata).
/// </summary>
public sealed class GridSettingsRepository
{
    private readonly Syrilio.Config.IDbConnectionFactory _db;

    /// <summary>
    /// The subset module clause treats NULL as equal to NULL, which plain = does not do in SQL.
    /// Without it, a key with IdSubsetModule null would never find the rows saved for it.
    /// </summary>
    private const string KeyPredicate = @"
        ID_UTENTE = @idUtente AND KORD_APP = @kordApp
        AND FORM_NAME = @formName AND GRID_VIEW_NAME = @gridViewName
        AND (ID_SUBSET_MODULE = @idSubsetModule
             OR (ID_SUBSET_MODULE IS NULL AND @idSubsetModule IS NULL))";

    public GridSettingsRepository(Syrilio.Config.IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// The check looks for the GRID_VIEW_NAME column and runs again on every call, so nothing is
    /// cached between calls.
    /// </summary>
    private static bool TableExists(IDbConnection conn) =>
        Syrilio.Config.SchemaColumns.Has(conn, "QW_GRIDSETTINGS", "GRID_VIEW_NAME", null);

    /// <summary>
    /// Property names must match the @ parameters in KeyPredicate, because Dapper binds them by
    /// name.
    /// </summary>
    private static object Args(int idUtente, GridKey key) => new
    {
        idUtente,
        kordApp = key.KordApp,
        formName = key.FormName,
        gridViewName = key.GridViewName,
        idSubsetModule = key.IdSubsetModule
    };

    /// <summary>Ultimo layout salvato, o null se assente.</summary>
    public string? Load(int idUtente, GridKey key)
    {
        using var conn = _db.Create();
        conn.Open();
        if (!TableExists(conn)) return null;
        // ExecuteScalar reads the first column of the first row and yields null when no row
        // matches.
        return conn.ExecuteScalar<string>(
            $"SELECT STATE_JSON FROM QW_GRIDSETTINGS WHERE {KeyPredicate}", Args(idUtente, key));
    }

    /// <summary>Salva (upsert) il layout di un utente per una griglia.</summary>
    public void Save(int idUtente, GridKey key, string stateJson)
    {
        using var conn = _db.Create();
        conn.Open();
        if (!TableExists(conn)) return;
        // Updates STATE_JSON and TIME_STAMP when the key exists and inserts a new row otherwise.
        // The ON clause repeats the NULL-aware subset match.
        conn.Execute(
            @"
            MERGE QW_GRIDSETTINGS AS t
            USING (SELECT @idUtente AS ID_UTENTE, @kordApp AS KORD_APP, @formName AS FORM_NAME,
                          @gridViewName AS GRID_VIEW_NAME, @idSubsetModule AS ID_SUBSET_MODULE) AS s
              ON  t.ID_UTENTE = s.ID_UTENTE AND t.KORD_APP = s.KORD_APP
              AND t.FORM_NAME = s.FORM_NAME AND t.GRID_VIEW_NAME = s.GRID_VIEW_NAME
              AND (t.ID_SUBSET_MODULE = s.ID_SUBSET_MODULE
                   OR (t.ID_SUBSET_MODULE IS NULL AND s.ID_SUBSET_MODULE IS NULL))
            WHEN MATCHED THEN
                UPDATE SET STATE_JSON = @stateJson, TIME_STAMP = sysdatetime()
            WHEN NOT MATCHED THEN
                INSERT (ID_UTENTE, KORD_APP, FORM_NAME, GRID_VIEW_NAME, ID_SUBSET_MODULE, STATE_JSON)
                VALUES (@idUtente, @kordApp, @formName, @gridViewName, @idSubsetModule, @stateJson);",
            new
            {
                idUtente,
                kordApp = key.KordApp,
                formName = key.FormName,
                gridViewName = key.GridViewName,
                idSubsetModule = key.IdSubsetModule,
                stateJson
            });
    }

    /// <summary>Cancella la configurazione salvata di un utente per una griglia.</summary>
    public void Delete(int idUtente, GridKey key)
    {
        using var conn = _db.Create();
        conn.Open();
        if (!TableExists(conn)) return;
        // Removes every row matching the key. When none match, nothing changes.
        conn.Execute(
            $"DELETE FROM QW_GRIDSETTINGS WHERE {KeyPredicate}", Args(idUtente, key));
    }
}
