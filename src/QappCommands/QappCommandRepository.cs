/*
 * Reads QApp command rows with Dapper and resolves small lookup values needed around them.
 * ListForModule and Find both run the shared select, which joins each command to its application
 * and to the current user's privilege row, and then pass every row through Map. FilterIdOf,
 * CespiteMacroType, DocumentoCartella and Icon each run one scalar query keyed by a record or
 * command id. Every method opens its own connection from the factory and disposes it before
 * returning, so no connection is shared between calls.
 */
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Common;
using Syrilio.QappCommands.Domain;

namespace Syrilio.QappCommands;

/// <summary>
/// The factory is only called inside each method, so a single repository instance holds no open
/// connection between calls.
/// </summary>
public class QappCommandRepository(Syrilio.Config.IDbConnectionFactory db)
{
    // Comandi del modulo con i privilegi dell'utente (NGT_PRIVILEGI), nell'ordine delle tab.
    private const string SqlSelect =
        """
        SELECT NQC.ID_QAPP_COMMAND                              AS Id,
               NQC.ID_APPLICAZIONE                              AS IdApplicazione,
               COALESCE(NULLIF(LTRIM(RTRIM(NA.QAPP_NAME)), ''), NA.DESCR_APPLICAZIONE)                            AS QappName,
               NA.WEBURL                                        AS WebUrl,
               NQC.CAPTION_ITA                                  AS Caption,
               NQC.KORD_ID                                      AS KordId,
               NQC.SEQUENCE                                     AS Sequence,
               NQC.FILTER                                       AS Filter,
               NQC.ACTIVE                                       AS Active,
               NQC.NEEDED_PRIVILEGE                             AS NeededPrivilege,
               CASE WHEN DATALENGTH(NQC.ICON) > 0 THEN 'Y' ELSE 'N' END AS HasIcon,
               NQC.CMD_PARAMS                                   AS CmdParams,
               NP.PRIV_EXECUTE AS PrivExecute,
               NP.PRIV_PERS1 AS Pers1, NP.PRIV_PERS2 AS Pers2, NP.PRIV_PERS3 AS Pers3,
               NP.PRIV_PERS4 AS Pers4, NP.PRIV_PERS5 AS Pers5
        FROM NGT_QAPPS_COMMANDS NQC
          INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE
          LEFT JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NQC.ID_APPLICAZIONE AND NP.ID_UTENTE = @userId
        """;

    /// <summary>
    /// The sort goes by sequence, then caption, then id, so the order stays stable when sequences
    /// tie: two commands both at sequence 10 come out alphabetically by caption.
    /// </summary>
    public virtual IReadOnlyList<QappCommandRow> ListForModule(int userId, int kord)
    {
        using var conn = db.Create();
        return conn.Query(SqlSelect + " WHERE NQC.KORD_ID = @kord ORDER BY NQC.SEQUENCE, NQC.CAPTION_ITA, NQC.ID_QAPP_COMMAND", new { userId, kord }).Select(Map).ToList();
    }

    /// <summary>
    /// There is no module filter here, so a command is found whatever its kord; null comes back
    /// when no row matches.
    /// </summary>
    public virtual QappCommandRow? Find(int userId, int commandId)
    {
        using var conn = db.Create();
        var r = conn.Query(SqlSelect + " WHERE NQC.ID_QAPP_COMMAND = @commandId", new { userId, commandId }).FirstOrDefault();
        return r is null ? null : Map(r);
    }

    // filterId del record da {ID}. Letture in solo SELECT (nessuna transazione).
    private static readonly IReadOnlyDictionary<int, string> SqlFilterId = new Dictionary<int, string>
    {
        [4]  = "SELECT ID_TIPO_ARTICOLO FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = @id",
        [5]  = "SELECT ID_TIPO_CONTO FROM GCF_ANAGRAFICA WHERE ID_CONTO = @id",
        [7]  = "SELECT ID_TIPO_ANAGR FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = @id",
        [46] = "SELECT ID_TIPO_ANAGR FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = @id",
        [14] = "SELECT ECE.ID_CLASSE FROM EVA_TESTATA_EVENTO ETE\r\n  INNER JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE\r\nWHERE ECE.INDEPENDANT_MODULE = 'Y' AND ETE.ID_EVENTO = @id",
        [22] = "SELECT CTC.ID_TIPO_CESPITE\r\nFROM CES_ANAGRAFICA CA\r\n  INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE\r\nWHERE CA.ID_CESPITE = @id",
        [38] = "SELECT ID_TIPO_PROGETTO FROM PRG_PROGETTI WHERE ID_PROGETTO = @id",
    };

    /// <summary>
    /// Non-positive ids and kords missing from the table, such as kord 6, return null without
    /// opening a connection. Kord 22 runs the same query as CespiteMacroType. A record with no
    /// matching row yields null from the scalar read.
    /// </summary>
    public virtual int? FilterIdOf(int kord, int recordId)
    {
        if (recordId <= 0 || !SqlFilterId.TryGetValue(kord, out var sql)) return null;
        using var conn = db.Create();
        return conn.ExecuteScalar<int?>(sql, new { id = recordId });
    }

    // Il tipo macro sta sul TIPO CESPITE del cespite (CTC.ID_TIPO_CESPITE), non su CES_ANAGRAFICA.
    public virtual int? CespiteMacroType(int cespiteId)
    {
        if (cespiteId <= 0) return null;
        using var conn = db.Create();
        return conn.ExecuteScalar<int?>("""
            SELECT CTC.ID_TIPO_CESPITE
            FROM CES_ANAGRAFICA CA
              INNER JOIN CES_TIPI_CESPITE CTC ON CTC.ID_TIPI_INFRSTR = CA.ID_TIPO_CESPITE
            WHERE CA.ID_CESPITE = @cespiteId
            """, new { cespiteId });
    }

    // Cartella del documento.
    public virtual int? DocumentoCartella(int idDocumento)
    {
        if (idDocumento <= 0) return null;
        using var conn = db.Create();
        return conn.ExecuteScalar<int?>("SELECT ID_CARTELLA FROM DOC_DOCUMENTI WHERE ID_DOCUMENTO = @idDocumento", new { idDocumento });
    }

    /// <summary>
    /// Returns the raw blob, or null when the command or its icon is missing; HasIcon in the select
    /// tests DATALENGTH &gt; 0, so an empty blob counts as having no icon.
    /// </summary>
    public virtual byte[]? Icon(int commandId)
    {
        using var conn = db.Create();
        return conn.ExecuteScalar<byte[]?>("SELECT ICON FROM NGT_QAPPS_COMMANDS WHERE ID_QAPP_COMMAND = @commandId", new { commandId });
    }

    /// <summary>
    /// Arguments are positional and must follow the record's constructor order. A missing id or
    /// number becomes 0, a missing caption becomes an empty string, and a null name falls back to
    /// "QApp", after the SQL has already replaced a blank QAPP_NAME with DESCR_APPLICAZIONE.
    /// </summary>
    internal static QappCommandRow Map(dynamic row)
    {
        // The cast depends on Dapper's untyped rows exposing their columns as a string-keyed
        // dictionary.
        var d = Syrilio.Config.DapperExtensions.AsDict((IDictionary<string, object>)row);
        return new QappCommandRow(
            Cols.IntOr(d, "Id", 0),
            Cols.IntOr(d, "IdApplicazione", 0),
            Cols.Str(d, "QappName") ?? "QApp",
            Cols.Str(d, "WebUrl"),
            Cols.Str(d, "Caption") ?? "",
            Cols.IntOr(d, "KordId", 0),
            Cols.IntOr(d, "Sequence", 0),
            RawFilter(d),
            Cols.IsY(d, "Active"),
            Cols.Str(d, "NeededPrivilege") ?? "",
            Cols.IsY(d, "HasIcon"),
            Cols.Str(d, "CmdParams"),
            // null se non esiste riga NGT_PRIVILEGI per l'utente -> negato (fail-closed).
            Cols.IsY(d, "PrivExecute"),
            Cols.IsY(d, "Pers1"), Cols.IsY(d, "Pers2"), Cols.IsY(d, "Pers3"), Cols.IsY(d, "Pers4"), Cols.IsY(d, "Pers5"));
    }

    /// <summary>
    /// Reads Filter straight from the dictionary, bypassing the Cols helpers; a non-string value,
    /// or no Filter key at all, gives null.
    /// </summary>
    private static string? RawFilter(IDictionary<string, object?> d)
        => d.TryGetValue("Filter", out var v) ? v as string : null;
}
