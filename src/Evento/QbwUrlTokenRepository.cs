/*
 * Stores and resolves URL tokens of type "M" that link a modello id to a GUID and a content string
 * in QBW_URL_TOKENS. Lookups by modello or by GUID read the newest matching row. When no row
 * carries the GUID, the value is retried as a custom slug by scanning candidate rows and parsing
 * their content with UrlTokenInfoContent. SaveForModello updates the newest token in place or
 * inserts one inside its own transaction, while CopyForModello runs inside a transaction the
 * caller supplies.
 */
using System.Data;
using Dapper;
using Syrilio.Config;

namespace Syrilio.Evento;

public sealed class QbwUrlTokenRepository : IQbwUrlTokenRepository
{
    /// <summary>
    /// Every query here filters on this token type, so rows of other types are never read or
    /// written by this class.
    /// </summary>
    private const string ModelloType = "M";

    private readonly IDbConnectionFactory _db;
    public QbwUrlTokenRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Returns null when the modello has no token; with several rows for the same modello, the one
    /// with the highest ID_QBW_URL_TOKEN wins.
    /// </summary>
    public (string Guid, string InfoContent)? GetByModello(int modelloId)
    {
        using IDbConnection conn = _db.Create();
        dynamic? r = conn.QueryFirstOrDefault(
            @"SELECT TOP 1 GUID, INFO_CONTENT
              FROM QBW_URL_TOKENS
              WHERE MAIN_ID = @id AND TOKEN_TYPE = @t
              ORDER BY ID_QBW_URL_TOKEN DESC",
            new { id = modelloId, t = ModelloType });
        return r is null ? null : ((string)r.GUID, (string)r.INFO_CONTENT);
    }

    public (int MainId, string InfoContent)? GetByGuid(string guid)
    {
        using IDbConnection conn = _db.Create();
        dynamic? row = conn.QueryFirstOrDefault(
            @"SELECT TOP 1 MAIN_ID, INFO_CONTENT
              FROM QBW_URL_TOKENS
              WHERE TOKEN_TYPE = @t AND GUID = @guid
              ORDER BY ID_QBW_URL_TOKEN DESC",
            new { guid, t = ModelloType });
        if (row is not null)
        {
            // Token senza MAIN_ID o senza contenuto: nessun modello a cui risolvere.
            object? mainId = row.MAIN_ID;
            object? info = row.INFO_CONTENT;
            // Convert.ToInt32 accepts whatever numeric type the driver returns for MAIN_ID. A GUID
            // match with either field missing returns null here without trying the slug path.
            return mainId is not null && info is not null ? (Convert.ToInt32(mainId), (string)info) : null;
        }

        // Reached only when no row has this GUID; the same connection is reused for the slug scan.
        var bySlug = FindBySlug(conn, guid);
        return bySlug is { MainId: { } id, InfoContent: { } ic } ? (id, ic) : null;
    }

    // Owner del modello che rivendica questo slug, se c'e'.
    public int? SlugOwner(string slug)
    {
        using IDbConnection conn = _db.Create();
        return FindBySlug(conn, slug) is { MainId: { } id } ? id : null;
    }

    private static (int? MainId, string? InfoContent)? FindBySlug(IDbConnection conn, string slug)
    {
        // Rows arrive newest first, so if two tokens claim the same slug the most recent one is
        // returned and the scan stops there.
        foreach (dynamic row in conn.Query(SlugCandidatesSql, new { t = ModelloType }))
        {
            string ic = (string)row.INFO_CONTENT;
            if (HasSlug(ic, slug))
                return ((int?)row.MAIN_ID, ic);
        }
        return null;
    }

    // Prefiltro grezzo via LIKE; lo slug vero viene sempre verificato lato C# da HasSlug.
    private const string SlugCandidatesSql = """
          SELECT MAIN_ID, INFO_CONTENT
          FROM QBW_URL_TOKENS
          WHERE TOKEN_TYPE = @t AND INFO_CONTENT LIKE '%CUSTOM[_]SLUG%'
          ORDER BY ID_QBW_URL_TOKEN DESC
          """;

    internal static bool HasSlug(string infoContent, string slug)
    {
        // The comparison ignores case, and content that yields no custom slug never matches.
        string? custom = UrlTokenInfoContent.Parse(infoContent).CustomSlug;
        return custom is not null && string.Equals(custom, slug, StringComparison.OrdinalIgnoreCase);
    }

    // INVARIANT: il caller deve aver già aperto la transazione.
    public static void CopyForModello(IDbConnection conn, IDbTransaction tx, int sourceId, int targetId)
    {
        // Reads the newest source content inside the caller's transaction; if the source modello
        // has no token, the method returns without inserting anything.
        string? json = conn.QueryFirstOrDefault<string?>(
            @"SELECT TOP 1 INFO_CONTENT
              FROM QBW_URL_TOKENS
              WHERE MAIN_ID = @sourceId AND TOKEN_TYPE = @type
              ORDER BY ID_QBW_URL_TOKEN DESC",
            new { sourceId, type = ModelloType }, tx);

        if (json is null) return;

        // The copy gets a fresh uppercase GUID, so the source's existing URL keeps resolving to
        // the source modello.
        string copyJson = UrlTokenInfoContent.ForCopy(json, targetId);
        conn.Execute(
            @"INSERT INTO QBW_URL_TOKENS (INFO_CONTENT, GUID, TIME_STAMP, TOKEN_TYPE, MAIN_ID)
              VALUES (@json, @guid, GETDATE(), @type, @targetId)",
            new { json = copyJson, guid = Guid.NewGuid().ToString().ToUpperInvariant(), type = ModelloType, targetId }, tx);
    }

    public string SaveForModello(int modelloId, string infoContent)
    {
        using IDbConnection conn = _db.Create();
        conn.Open();
        using IDbTransaction tx = conn.BeginTransaction();

        // UPDLOCK with HOLDLOCK keeps the read row, or the empty key range, locked until commit,
        // so two concurrent saves for the same modello cannot both take the insert branch.
        dynamic? existing = conn.QueryFirstOrDefault(
            @"SELECT TOP 1 ID_QBW_URL_TOKEN, GUID
              FROM QBW_URL_TOKENS WITH (UPDLOCK, HOLDLOCK)
              WHERE MAIN_ID = @id AND TOKEN_TYPE = @t
              ORDER BY ID_QBW_URL_TOKEN DESC",
            new { id = modelloId, t = ModelloType }, tx);

        string guid;
        if (existing is not null)
        {
            // Reusing the existing GUID keeps URLs already handed out valid after the content
            // changes.
            guid = (string)existing.GUID;
            conn.Execute(
                @"UPDATE QBW_URL_TOKENS
                  SET INFO_CONTENT = @json, TIME_STAMP = GETDATE()
                  WHERE ID_QBW_URL_TOKEN = @rowId",
                new { json = infoContent, rowId = (int)existing.ID_QBW_URL_TOKEN }, tx);
        }
        else
        {
            guid = Guid.NewGuid().ToString().ToUpperInvariant();
            conn.Execute(
                @"INSERT INTO QBW_URL_TOKENS (INFO_CONTENT, GUID, TIME_STAMP, TOKEN_TYPE, MAIN_ID)
                  VALUES (@json, @guid, GETDATE(), @t, @id)",
                new { json = infoContent, guid, t = ModelloType, id = modelloId }, tx);
        }

        // Without this commit, disposing the transaction would discard the update or insert.
        tx.Commit();
        return guid;
    }
}
