/*
 * Lists the QApp print commands a user may run from a module by running one parameterized query
 * and keeping only rows whose command parameters describe a print target. ListForModule opens a
 * connection per call and sends each row through TryMap and Map, dropping rows that map to null.
 * FindAllowedForModule searches that same list by id, so a command excluded by the query or by Map
 * is never found.
 */
using Dapper;
using Syrilio.Config;
using Syrilio.QappCommands.Domain;

namespace Syrilio.Clifor;

public sealed record CliforQappPrintCommand(
    int Id,
    string Caption,
    string Extension,
    string UrlCommand,
    string WebUrl,
    bool ConfigFormDefined,
    bool DirectFileDownload,
    int Width,
    int Height,
    bool RequireConfirmation = false,
    bool AskForPermission = false,
    string QappName = "");

public class CliforQappPrintRepository
{
    private readonly IDbConnectionFactory _db;

    public CliforQappPrintRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Uses kord 5 and filter 0, so it matches commands with an empty, null or '0' FILTER, or one
    /// whose list contains 0.
    /// </summary>
    public virtual List<CliforQappPrintCommand> List(int userId) => ListForModule(userId, 5, 0);

    public virtual List<CliforQappPrintCommand> ListForModule(int userId, int kordId, int filterId)
    {
        using var conn = _db.Create();
        // Rows keep the query's SEQUENCE-then-id order, and null results are removed before the
        // cast.
        return conn.Query(SelectSql, new { userId, kordId, filterId })
            .Select(TryMap)
            .Where(x => x is not null)
            .Cast<CliforQappPrintCommand>()
            .ToList();
    }

    public virtual CliforQappPrintCommand? FindAllowedForModule(int userId, int commandId, int kordId, int filterId)
        => ListForModule(userId, kordId, filterId).FirstOrDefault(x => x.Id == commandId);

    private static CliforQappPrintCommand? TryMap(dynamic row)
        => Map((int)row.Id, (string)row.Caption, (string)row.CmdParams, (string)row.WebUrl, (string)row.QappName);

    internal static CliforQappPrintCommand? Map(int id, string caption, string? cmdParams, string webUrl, string qappName)
    {
        var cmd = CmdParamsReader.Read(cmdParams);
        if (cmd is null) return null;
        // Accepts destination CP in any case, and requires direct download or a config form.
        if (!string.Equals(cmd.Destination, "CP", StringComparison.OrdinalIgnoreCase)) return null;
        if (!cmd.DirectFileDownload && !cmd.ConfigFormDefined) return null;
        if (!QappCommandGate.IsForSyrilio(cmd.SupportedApp)) return null;
        if (string.IsNullOrWhiteSpace(cmd.ReportFileExtension) || string.IsNullOrWhiteSpace(cmd.UrlCommand)) return null;
        // The extension is normalized, so ".PDF" becomes "pdf", and a null caption, WebUrl or QApp
        // name falls back to a default.
        return new CliforQappPrintCommand(id, caption ?? "Stampa QApp", cmd.ReportFileExtension.TrimStart('.').ToLowerInvariant(), cmd.UrlCommand, webUrl ?? "", cmd.ConfigFormDefined, cmd.DirectFileDownload, cmd.Width, cmd.Height, cmd.RequireConfirmation, cmd.AskForPermission, qappName ?? "QApp");
    }

    /// <summary>
    /// Both sides of the FILTER check are wrapped in ';', so filter 12 matches "3;12" but not
    /// "112". NEEDED_PRIVILEGE 'N' needs only execute rights, while '1' to '5' also need the
    /// matching PRIV_PERS flag.
    /// </summary>
    private const string SelectSql = """
SELECT NQC.ID_QAPP_COMMAND AS Id,
       COALESCE(NULLIF(NQC.CAPTION_ITA, ''), NQC.CAPTION_ENG) AS Caption,
       NQC.CMD_PARAMS AS CmdParams,
       NA.WEBURL AS WebUrl,
       COALESCE(NULLIF(LTRIM(RTRIM(NA.QAPP_NAME)), ''), NA.DESCR_APPLICAZIONE) AS QappName
FROM NGT_QAPPS_COMMANDS NQC
INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
WHERE NQC.KORD_ID = @kordId
  AND NQC.ACTIVE = 'Y'
  AND NP.ID_UTENTE = @userId
  AND NP.PRIV_EXECUTE = 'Y'
  AND (ISNULL(NQC.FILTER, '') = '' OR NQC.FILTER = '0'
       OR ';' + NQC.FILTER + ';' LIKE '%;' + CAST(@filterId AS varchar(20)) + ';%')
  AND (NQC.NEEDED_PRIVILEGE = 'N'
       OR (NQC.NEEDED_PRIVILEGE = '1' AND NP.PRIV_PERS1 = 'Y')
       OR (NQC.NEEDED_PRIVILEGE = '2' AND NP.PRIV_PERS2 = 'Y')
       OR (NQC.NEEDED_PRIVILEGE = '3' AND NP.PRIV_PERS3 = 'Y')
       OR (NQC.NEEDED_PRIVILEGE = '4' AND NP.PRIV_PERS4 = 'Y')
       OR (NQC.NEEDED_PRIVILEGE = '5' AND NP.PRIV_PERS5 = 'Y'))
ORDER BY NQC.SEQUENCE, NQC.ID_QAPP_COMMAND
""";
}
