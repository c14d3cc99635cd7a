/*
 * Looks up one Qapp command by id in the command and application tables, using a connection from
 * the factory, and maps the row to a QappCommandUrlInfo, returning null when no command matches.
 */
using System.Data;
using System.Dynamic;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Cruscotti;

/// <summary>Risolve l'URL web e i parametri di un comando Qapp partendo dal suo id.</summary>
public class CruscottoQappRepository
{
    private readonly IDbConnectionFactory _db;

    public CruscottoQappRepository(IDbConnectionFactory db) => _db = db;

    public virtual QappCommandUrlInfo? Resolve(int idQappCommand)
    {
        using IDbConnection db = _db.Create();
        // If the join yields several rows, only the first is used.
        var row = db.Query(SqlResolve, new { id = idQappCommand }).FirstOrDefault();
        if (row is null) { return null; }
        // The dynamic row is treated as a dictionary so columns are read by their SQL alias names.
        var d = ((IDictionary<string, object?>)row).AsDict();
        // A null CmdParams becomes an empty string, while WebUrl and QappName can stay null.
        return new QappCommandUrlInfo(
            Cols.Str(d, "WebUrl"),
            Cols.Str(d, "CmdParams") ?? "",
            Cols.Str(d, "QappName"));
    }

    /// <summary>
    /// QappName falls back to DESCR_APPLICAZIONE when QAPP_NAME is null, empty or only spaces.
    /// </summary>
    private static readonly string SqlResolve = @"
        SELECT NA.WEBURL AS WebUrl, NQC.CMD_PARAMS AS CmdParams,
               COALESCE(NULLIF(LTRIM(RTRIM(NA.QAPP_NAME)), ''), NA.DESCR_APPLICAZIONE) AS QappName
        FROM NGT_QAPPS_COMMANDS NQC
        INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
        WHERE NQC.ID_QAPP_COMMAND = @id";
}

/// <param name="QappName">COALESCE(QAPP_NAME, DESCR_APPLICAZIONE), null se non risolto.</param>
public sealed record QappCommandUrlInfo(string? WebUrl, string CmdParams, string? QappName = null);
