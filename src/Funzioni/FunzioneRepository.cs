/*
 * Reads funzioni from MSQ_FUNZIONI with Dapper, opening a new connection from the injected factory
 * on each call. Each dynamic row becomes a column-keyed dictionary, which Funzione.FromRow or
 * FunzioneDetail.FromRow then maps. The list query returns four columns sorted by description. The
 * detail query adds the display columns and a computed HAS_COLLEGAMENTI flag.
 */
using Dapper;
using Syrilio.Config;
using Syrilio.Common;

namespace Syrilio.Funzioni;

/// <summary>Read-only repository for funzioni (organization roles).</summary>
public sealed class FunzioneRepository
{
    private readonly IDbConnectionFactory _db;

    public FunzioneRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>Lists all functions, ordered by description.</summary>
    public List<Funzione> FindAll()
    {
        using var conn = _db.Create();
        const string sql = @"
        SELECT ID_FUNZIONE, COD_FUNZIONE, DESCR_FUNZIONE, ATTIVA
        FROM MSQ_FUNZIONI
        ORDER BY DESCR_FUNZIONE
        ";
        // Each Dapper dynamic row is cast to a dictionary keyed by column name; an empty table
        // gives an empty list.
        return conn.Query(sql).Select(r => Funzione.FromRow(((IDictionary<string, object?>)r).AsDict())).ToList();
    }

    /// <summary>Detail of one function by ID (null when not found).</summary>
    public FunzioneDetail? FindById(int id)
    {
        // The SQL is built by concatenation only to splice in the clause from
        // QappDataLinks.Exists, passing the outer column and the same 6 used as KORD_APP in the
        // other tests; the ID stays a parameter. HAS_COLLEGAMENTI is 'Y' when any of the three
        // EXISTS tests matches.
        string sql = @"
        SELECT ID_FUNZIONE, COD_FUNZIONE, DESCR_FUNZIONE, ATTIVA, COLORE, FORMA, TEAM,
               VISUALIZZA_MEMBRI, NOTE, ID_TEMPLATE,
               -- Collegamenti tab shown only when the funzione has reverse references (destination KORD_APP=6),
               -- faithful to the Delphi ShowLinkTab count gate (hide the tab when empty).
               CASE WHEN EXISTS (SELECT 1 FROM EVA_REFERENCES ER
                                 JOIN EVA_REFERENCE_TYPES ERT ON ERT.ID_EVA_REFERENCE_TYPES = ER.ID_EVA_REFERENCE_TYPES
                                 WHERE ER.ID_FOR_ALL = MSQ_FUNZIONI.ID_FUNZIONE AND ER.IS_MODELLO = 'N' AND ERT.KORD_APP = 6)
                    OR EXISTS (SELECT 1 FROM CDATA_MODULE_VALUES CMV  -- or a custom-data link to this funzione (type 15)
                               JOIN CDATA_FIELDS CF ON CF.ID_CDATA_FLD = CMV.ID_CDATA_FLD
                               JOIN CDATA_SECTIONS CS ON CS.ID_CDATA_SEC = CF.ID_CDATA_SEC
                               WHERE CMV.VALUE = MSQ_FUNZIONI.ID_FUNZIONE AND CF.CDATA_TYPE = 15
                                 AND CS.ATTIVO = 'Y' AND CF.ATTIVO = 'Y' AND CMV.ISMODELLO = 'N')
                    -- or active Qapp data rows of this funzione (the QApp sub-tab)
                    OR " + QappDataLinks.Exists("MSQ_FUNZIONI.ID_FUNZIONE", 6) + @"
                    THEN 'Y' ELSE 'N' END AS HAS_COLLEGAMENTI
        FROM MSQ_FUNZIONI
        WHERE ID_FUNZIONE = @id
        ";
        using var conn = _db.Create();
        // FirstOrDefault yields null for an unknown ID, so the method returns null instead of
        // throwing.
        var row = conn.Query(sql, new { id }).FirstOrDefault();
        return row is null ? null : FunzioneDetail.FromRow(((IDictionary<string, object?>)row).AsDict());
    }
}
