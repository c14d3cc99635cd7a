/*
 * Reads a user's privilege flags from NGT_PRIVILEGI through Dapper, keyed either by application id
 * or by the KORD_APP code of the joined NGT_APPLICAZIONI row. Each method opens and disposes its
 * own connection from the injected factory, so the factory is the only shared state and calls can
 * come in any order. Single lookups read the first matching row and fall back to Privilegi.None,
 * PersFlags.None or false when there is none. The batch lookup pre-fills every requested code with
 * Privilegi.None and overwrites the codes the query returns.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Privilegi;

public class PrivilegiRepository
{
    // Costanti delle tabelle (NGT_APPLICAZIONI.KORD_APP).
    // I permessi "per-tabella" è sempre il privilegio del menu applicazione corrispondente.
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

    /// <summary>
    /// Filters on ID_APPLICAZIONE directly with no join, unlike the other queries, which go through
    /// KORD_APP.
    /// </summary>
    private const string ByUserApp = """
        SELECT PRIV_EXECUTE, PRIV_INSERT, PRIV_UPDATE, PRIV_DELETE, PRIV_DATIP
        FROM NGT_PRIVILEGI WHERE ID_UTENTE = @idUtente AND ID_APPLICAZIONE = @idApp
        """;
    private const string ByUserKordApp = """
        SELECT P.PRIV_EXECUTE, P.PRIV_INSERT, P.PRIV_UPDATE, P.PRIV_DELETE, P.PRIV_DATIP
        FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;
    private const string Pers1ByUserKordApp = """
        SELECT P.PRIV_PERS1 FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;
    private const string ExportByUserKordApp = """
        SELECT P.PRIV_EXPORT FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;
    private const string EmailByUserKordApp = """
        SELECT P.PRIV_EMAIL FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;
    /// <summary>
    /// EXISTS checks every matching row, so the result is 1 if any of them has PERS1 or PERS2 set
    /// to 'Y'. HasPers1OrPers2ForKordApp instead reads only the first row that
    /// Pers1Pers2ByUserKordApp returns.
    /// </summary>
    private const string ManageByUserKordApp = """
        SELECT CASE WHEN EXISTS (
            SELECT 1 FROM NGT_PRIVILEGI P
            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
            WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
              AND (P.PRIV_PERS1 = 'Y' OR P.PRIV_PERS2 = 'Y')
        ) THEN 1 ELSE 0 END
        """;
    private const string Pers1Pers2ByUserKordApp = """
        SELECT P.PRIV_PERS1, P.PRIV_PERS2 FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;
    private const string PersFlagsByUserKordApp = """
        SELECT P.PRIV_PERS1, P.PRIV_PERS2, P.PRIV_PERS3, P.PRIV_PERS4, P.PRIV_PERS5, P.PRIV_PRINT
        FROM NGT_PRIVILEGI P
        JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
        WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP = @kordApp
        """;

    private readonly IDbConnectionFactory _db;

    public PrivilegiRepository(IDbConnectionFactory db) => _db = db;

    public Privilegi ForUserApp(int idUtente, int idApp)
    {
        using var conn = _db.Create();
        // Dapper's untyped Query yields rows that implement IDictionary<string, object>. The cast
        // lets AsDict build the dictionary that Privilegi.FromRow reads.
        var row = conn.Query(ByUserApp, new { idUtente, idApp }).FirstOrDefault();
        return row is null ? Privilegi.None : Privilegi.FromRow(((IDictionary<string, object>)row).AsDict());
    }

    public virtual Privilegi ForUserKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(ByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        return row is null ? Privilegi.None : Privilegi.FromRow(((IDictionary<string, object>)row).AsDict());
    }

    public virtual IReadOnlyDictionary<int, Privilegi> ForUserKordApps(
        int idUtente, IReadOnlyCollection<int> kordApps)
    {
        // Tutte le voci richieste partono da None: se un utente non ha privilegi
        // per una tabella, il blocco privilegi avrà tutto a false.
        var result = kordApps.Distinct().ToDictionary(k => k, _ => Privilegi.None);
        // An empty request returns an empty dictionary without opening a connection or sending an
        // empty IN list.
        if (result.Count == 0)
        {
            return result;
        }

        using var conn = _db.Create();
        // Dapper expands IN @kordApps into one parameter per element of the key array.
        var rows = conn.Query(@"
            SELECT A.KORD_APP, P.PRIV_EXECUTE, P.PRIV_INSERT, P.PRIV_UPDATE, P.PRIV_DELETE, P.PRIV_DATIP
            FROM NGT_PRIVILEGI P
            JOIN NGT_APPLICAZIONI A ON A.ID_APPLICAZIONE = P.ID_APPLICAZIONE
            WHERE P.ID_UTENTE = @idUtente AND A.KORD_APP IN @kordApps",
            new { idUtente, kordApps = result.Keys.ToArray() });
        foreach (var row in rows)
        {
            Dictionary<string, object> dict = ((IDictionary<string, object>)row).AsDict();
            // A row whose KORD_APP can't be read as an int gets -1. The ContainsKey check below
            // then skips it, unless -1 was itself requested.
            var kord = dict.IntOr("KORD_APP", -1);
            if (result.ContainsKey(kord))
            {
                // If several privilege rows share a code, the last one read overwrites the earlier
                // ones.
                result[kord] = Privilegi.FromRow(dict);
            }
        }
        return result;
    }

    /// <summary>
    /// Always checks PRIV_PERS1 for the KordAnaPersonale application (7).
    /// </summary>
    public bool HasPers1(int idUtente) => HasPers1ForKordApp(idUtente, KordAnaPersonale);

    public virtual bool HasPers1ForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(Pers1ByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        // Without a row this is false. Otherwise it is true only when IsY accepts PRIV_PERS1.
        return row is not null && ((IDictionary<string, object>)row).AsDict().IsY("PRIV_PERS1");
    }

    public bool HasExportForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(ExportByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        return row is not null && ((IDictionary<string, object>)row).AsDict().IsY("PRIV_EXPORT");
    }

    public bool HasEmailForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(EmailByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        return row is not null && ((IDictionary<string, object>)row).AsDict().IsY("PRIV_EMAIL");
    }

    public virtual bool HasManageForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        // The CASE query always returns exactly one row holding 0 or 1, so the scalar needs no
        // null handling.
        return conn.ExecuteScalar<int>(ManageByUserKordApp, new { idUtente, kordApp }) == 1;
    }

    public bool HasPers1OrPers2ForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(Pers1Pers2ByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        // A user with no privilege row for this code gets false rather than an exception.
        if (row is null)
        {
            return false;
        }
        Dictionary<string, object> dict = ((IDictionary<string, object>)row).AsDict();
        // Either flag alone is enough, so PERS1 'Y' with PERS2 'N' gives true.
        return dict.IsY("PRIV_PERS1") || dict.IsY("PRIV_PERS2");
    }

    public virtual PersFlags PersFlagsForKordApp(int idUtente, int kordApp)
    {
        using var conn = _db.Create();
        var row = conn.Query(PersFlagsByUserKordApp, new { idUtente, kordApp }).FirstOrDefault();
        // With no row the caller gets PersFlags.None. Otherwise all five PERS flags and PRIV_PRINT
        // go to PersFlags.FromRow.
        return row is null ? PersFlags.None : PersFlags.FromRow(((IDictionary<string, object>)row).AsDict());
    }
}
