/*
 * Reads a user's privilege flags per application from NGT_PRIVILEGI, joined to NGT_APPLICAZIONI
 * when the application is named by its Kord_App code. Lookups by Kord_App code go through a cache
 * kept for the life of the instance and keyed by (user, code), so repeated flag checks on one
 * instance share one query result. The overridable LoadKordRows fills that cache. Most checks read
 * only the first cached row, while HasManageForKordApp scans all of them. ForUserApp and
 * ForUserKordApps query directly and bypass the cache.
 */
namespace Syrilio.Privilegi;

using Dapper;
using global::Syrilio.Common;
using global::Syrilio.Config;

public class PrivilegiRepository
{
    /// <summary>
    /// Kord_App codes passed as the kordApp argument. KordAnaPersonale is the default for HasPers1,
    /// and KordPrivati keys the custom-data, history and link calls of the private-record
    /// controllers.
    /// </summary>
    public const int KordRubrica = 9;
    public const int KordMessaggi = 10;
    public const int KordMenu = 43;
    public const int KordLinks = 68;
    public const int KordAnaClifor = 5;
    public const int KordAnaPersonale = 7;
    public const int KordFunzioni = 6;
    public const int KordArticoli = 4;
    public const int KordPrivati = 46;
    public const int KordDocumenti = 12;
    public const int KordEventi = 14;
    public const int KordAltreAnagrafiche = 22;
    public const int KordInterventi = 23;
    public const int KordModelliEventi = 15;
    public const int KordOrganigrammi = 8;
    public const int KordCruscotti = 69;
    public const int KordProgetti = 38;
    public const int KordRegProgetti = 40;
    public const int KordChecklist = 28;

    private readonly global::Syrilio.Config.IDbConnectionFactory _db;
    /// <summary>
    /// Holds query results per (user, code) for as long as this repository instance lives. An empty
    /// result list is stored too, so a user with no privilege row is not queried again for that
    /// code.
    /// </summary>
    private readonly Dictionary<(int idUtente, int kordApp), IReadOnlyList<IDictionary<string, object?>>> _kordRows = new();

    public PrivilegiRepository(global::Syrilio.Config.IDbConnectionFactory db) => _db = db;

    private IReadOnlyList<IDictionary<string, object?>> KordRows(int idUtente, int kordApp)
    {
        // On a miss the rows are loaded and stored in one step, so later calls with the same pair
        // return the same list without a database round trip.
        if (!_kordRows.TryGetValue((idUtente, kordApp), out var rows))
            _kordRows[(idUtente, kordApp)] = rows = LoadKordRows(idUtente, kordApp);
        return rows;
    }

    /// <summary>
    /// Virtual so a subclass can supply rows without a database. Each Dapper row is converted with
    /// AsDict so the flag helpers can read columns by name.
    /// </summary>
    protected virtual IReadOnlyList<IDictionary<string, object?>> LoadKordRows(int idUtente, int kordApp)
    {
        using var c = _db.Create();
        return c.Query(AllByUserKordApp, new { idUtente, kordApp })
                .Select(r => (IDictionary<string, object?>)((IDictionary<string, object>)r).AsDict()).ToList();
    }

    private IDictionary<string, object?>? FirstKordRow(int idUtente, int kordApp)
    {
        var rows = KordRows(idUtente, kordApp);
        // An empty result yields null, which callers turn into Privilegi.None, PersFlags.None or
        // false.
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>Privileges of a user on an applicazione.</summary>
    public Privilegi ForUserApp(int idUtente, int idApp)
    {
        using var c = _db.Create();
        // Only the first matching row is used if the user has several for the same application.
        var row = c.Query(ByUserApp, new { idUtente, idApp }).FirstOrDefault();
        return row == null ? Privilegi.None : Privilegi.FromRow(((IDictionary<string, object>)row).AsDict());
    }

    /// <summary>Privileges of a user by Kord_App application code.</summary>
    public virtual Privilegi ForUserKordApp(int idUtente, int kordApp)
    {
        var row = FirstKordRow(idUtente, kordApp);
        return row == null ? Privilegi.None : Privilegi.FromRow(row);
    }

    /// <summary>Privileges of a user for several Kord_App codes in one query. Missing rows map to <see cref="Privilegi.None"/>.</summary>
    public virtual IReadOnlyDictionary<int, Privilegi> ForUserKordApps(int idUtente, IReadOnlyCollection<int> kordApps)
    {
        // Distinct comes before ToDictionary so duplicate codes don't throw. For example, [46, 46,
        // 7] gives keys 46 and 7, both starting as None, and any code with no row stays None.
        var map = kordApps.Distinct().ToDictionary(k => k, _ => Privilegi.None);
        // With no codes the empty map is returned without opening a connection.
        if (map.Count == 0) return map;
        using var c = _db.Create();
        foreach (var r in c.Query(
            @"
            SELECT A.KORD_APP, P.PRIV_EXECUTE, P.PRIV_INSERT, P.PRIV_UPDATE, P.PRIV_DELETE, P.PRIV_DATIP
            FROM NGT_PRIVILEGI P
            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
            WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP IN @kordApps",
            new { idUtente, kordApps = map.Keys.ToArray() }))
        {
            var row = ((IDictionary<string, object>)r).AsDict();
            // A missing code maps to -1, which the ContainsKey guard ignores. If several rows
            // share a code, the last one read overwrites the earlier ones.
            var k = row.IntOr("KORD_APP", -1);
            if (map.ContainsKey(k)) map[k] = Privilegi.FromRow(row);
        }
        return map;
    }

    private const string ByUserApp = @"
        SELECT PRIV_EXECUTE, PRIV_INSERT, PRIV_UPDATE, PRIV_DELETE, PRIV_DATIP
        FROM NGT_PRIVILEGI WHERE ID_UTENTE = @idUtente AND ID_APPLICAZIONE = @idApp";

    /// <summary>
    /// Also selects PERS1–5, PRINT, EXPORT and EMAIL, which the cached flag checks below read.
    /// </summary>
    private const string AllByUserKordApp = @"
        SELECT P.PRIV_EXECUTE, P.PRIV_INSERT, P.PRIV_UPDATE, P.PRIV_DELETE, P.PRIV_DATIP,
               P.PRIV_PERS1, P.PRIV_PERS2, P.PRIV_PERS3, P.PRIV_PERS4, P.PRIV_PERS5,
               P.PRIV_PRINT, P.PRIV_EXPORT, P.PRIV_EMAIL
        FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp";

    public bool HasPers1(int idUtente) =>
        HasPers1ForKordApp(idUtente, KordAnaPersonale);

    public virtual bool HasPers1ForKordApp(int idUtente, int kordApp)
    {
        var row = FirstKordRow(idUtente, kordApp);
        return row != null && row.IsY("PRIV_PERS1");
    }

    public bool HasExportForKordApp(int idUtente, int kordApp)
    {
        var row = FirstKordRow(idUtente, kordApp);
        return row != null && row.IsY("PRIV_EXPORT");
    }

    public bool HasEmailForKordApp(int idUtente, int kordApp)
    {
        var row = FirstKordRow(idUtente, kordApp);
        return row != null && row.IsY("PRIV_EMAIL");
    }

    /// <summary>Pers1 or Pers2 manager flag.</summary>
    public virtual bool HasManageForKordApp(int idUtente, int kordApp) =>
        KordRows(idUtente, kordApp).Any(r => r.IsY("PRIV_PERS1") || r.IsY("PRIV_PERS2"));

    /// <summary>Pers1 or Pers2 flag of the first privilege row.</summary>
    public bool HasPers1OrPers2ForKordApp(int idUtente, int kordApp)
    {
        // Unlike HasManageForKordApp, this reads only the first row. With rows (PERS1=N, PERS2=N)
        // then (PERS1=Y), this returns false while HasManageForKordApp returns true.
        var row = FirstKordRow(idUtente, kordApp);
        return row != null && (row.IsY("PRIV_PERS1") || row.IsY("PRIV_PERS2"));
    }

    /// <summary>All PRIV_PERS1‑5 bits for a user in an applicazione.</summary>
    public virtual PersFlags PersFlagsForKordApp(int idUtente, int kordApp)
    {
        var row = FirstKordRow(idUtente, kordApp);
        // Falls back to PersFlags.None when the user has no row for the code.
        return row == null ? PersFlags.None : PersFlags.FromRow(row);
    }
}
