/*
 * The user's live calendar options: one DIS_OPTIONS_WEB row per user with IS_FILTER = 'N' holding
 * the options as JSON (saved views are the IS_FILTER = 'Y' rows, see CalendarFiltersRepository).
 * A user with no row gets CalendarOptions.DefaultFor. Also answers which users' agendas the caller
 * may see (own, the notice-board user and those granted in NGT_DISPOSIZIONI_PRIVILEGI, or every
 * active user with MENU_PERS1) and which QApps the caller may pick.
 */
using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Calendar;

public sealed class CalendarOptionsRepository(IDbConnectionFactory db)
{
    private readonly IDbConnectionFactory _db = db;

    public CalendarOptions Load(int userId)
    {
        using var conn = _db.Create();
        return LoadOn(conn, userId);
    }

    /// <summary>Live options read on the caller's connection.</summary>
    public static CalendarOptions LoadOn(IDbConnection conn, int userId)
    {
        var json = conn.QueryFirstOrDefault<string>(
            "SELECT TOP 1 OPTIONS_JSON FROM DIS_OPTIONS_WEB WHERE ID_UTENTE = @userId AND IS_FILTER = 'N' ORDER BY ID_OPTION",
            new { userId });
        return string.IsNullOrWhiteSpace(json) ? CalendarOptions.DefaultFor(userId) : CalendarOptions.FromJson(json);
    }

    public void Save(int userId, CalendarOptions options)
    {
        using var conn = _db.Create();
        var json = options.ToJson();
        var updated = conn.Execute(
            "UPDATE DIS_OPTIONS_WEB SET OPTIONS_JSON = @json, UPDATED_AT = GETDATE() WHERE ID_UTENTE = @userId AND IS_FILTER = 'N'",
            new { userId, json });
        if (updated == 0)
            conn.Execute(
                "INSERT INTO DIS_OPTIONS_WEB (ID_UTENTE, IS_FILTER, OPTIONS_JSON) VALUES (@userId, 'N', @json)",
                new { userId, json });
    }

    private const string UsersSql = @"
        SELECT NU.ID_UTENTE AS Id, NU.DESCR_UTENTE AS Descrizione
        FROM NGT_UTENTI NU
        WHERE NU.DESCR_UTENTE IS NOT NULL AND NU.ATTIVO = 'Y'
          AND ( @viewAll = 1
                 OR NU.ID_UTENTE = @userId
                 OR NU.ID_UTENTE IN (SELECT ID_UTENTE_BACHECA FROM TAB_PARAMETRI_1)
                 OR NU.ID_UTENTE IN (SELECT NDP.ID_ALTRO_UTENTE FROM NGT_DISPOSIZIONI_PRIVILEGI NDP
                                      WHERE NDP.ID_UTENTE = @userId AND NDP.VISUALIZZA = 'Y') )
        ORDER BY NU.DESCR_UTENTE";

    /// <summary>Users whose agenda the caller may select, by name.</summary>
    public IReadOnlyList<MemoRecipient> ListUsers(int userId, bool viewAll)
    {
        using var conn = _db.Create();
        return conn.Query<MemoRecipient>(UsersSql, new { userId, viewAll = viewAll ? 1 : 0 }).AsList();
    }

    /// <summary>Ids of the users whose agenda the caller may see; always holds the caller.</summary>
    public HashSet<int> AllowedUserIds(int userId, bool viewAll)
    {
        using var conn = _db.Create();
        var ids = conn.Query<MemoRecipient>(UsersSql, new { userId, viewAll = viewAll ? 1 : 0 })
            .Select(u => u.Id).ToHashSet();
        ids.Add(userId);
        return ids;
    }

    /// <summary>The notice-board user (TAB_PARAMETRI_1.ID_UTENTE_BACHECA), or null.</summary>
    public int? BachecaUserId()
    {
        using var conn = _db.Create();
        return conn.ExecuteScalar<int?>("SELECT TOP 1 ID_UTENTE_BACHECA FROM TAB_PARAMETRI_1");
    }

    /// <summary>QApp applications the caller executes, for the QApp picker.</summary>
    public IReadOnlyList<MemoRecipient> ListQapps(int userId)
    {
        using var conn = _db.Create();
        return conn.Query<MemoRecipient>(@"
            SELECT NA.ID_APPLICAZIONE AS Id, ISNULL(NA.QAPP_NAME, NA.DESCR_APPLICAZIONE) AS Descrizione
            FROM NGT_APPLICAZIONI NA
            INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE
            WHERE NP.ID_UTENTE = @userId AND NP.PRIV_EXECUTE = 'Y' AND NA.QAPP_NAME IS NOT NULL
            ORDER BY 2", new { userId }).AsList();
    }
}
