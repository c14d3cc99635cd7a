/*
 * Loads the references linked to one record in two directions, each with one fixed SQL query run
 * through Dapper and mapped to FunzioneRiferimento. Outgoing reads the references that the record
 * itself holds. Incoming reads the references that other records hold toward it, and drops rows
 * for hidden event owners. Both queries build a readable label and a contact name for each row,
 * and sort by reference name and then by label.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Syrilio.Config;
using Syrilio.Common;
using Syrilio.Evento.Domain;

namespace Syrilio.Funzioni;

public sealed class FunzioneRiferimentiRepository
{
    /// <summary>
    /// Each query asks the factory for a new connection and disposes of it when the query ends.
    /// </summary>
    private readonly IDbConnectionFactory _db;
    public FunzioneRiferimentiRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Matches rows whose ID_EVENTO is the given id. ID_FOR_ALL holds the key of the referenced
    /// record, and KORD_APP picks the table that supplies its label. A KORD_APP value not listed in
    /// the CASE gives a NULL label. CONTATTO_NAME is empty when IS_COMMON is null, and NULL when no
    /// active contact matches. The interpolation runs once, when the type loads, so the SQL text
    /// stays the same for the whole process.
    /// </summary>
    private static readonly string SqlOutgoing = $@"
        SELECT 'REFERENCE' AS RC_TYPE, ERT.KORD_APP AS KORD_ID, ERT.REF_NAME, ER.ID_EVENTO AS ID_EVENTO,
          REFERENCE_VALUE = (CASE
            WHEN ERT.KORD_APP = 5  THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA  WHERE ID_CONTO     = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 7  THEN (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 22 THEN (SELECT ISNULL(COD_CESPITE,'')+' '+ISNULL(DESCR_CESPITE,'') FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 4  THEN (SELECT ISNULL(COD_ARTICOLO,'')+' '+ISNULL(DESCR_ARTICOLO,'') FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 46 THEN (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 6  THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 38 THEN (SELECT ISNULL(COD_PROGETTO,'')+' - '+ISNULL(DESCR_PROGETTO,'') FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_FOR_ALL)
            WHEN ERT.KORD_APP = 14 THEN (SELECT {HiddenClass.MaskedEventoLabel("EVA_TESTATA_EVENTO", "CONVERT(VARCHAR(10), ID_EVENTO)+' - '+ISNULL(NRO_EVENTO,'')+' - '+ISNULL(DESCR_TITOLO,'')")} FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_FOR_ALL)
          END),
          CONTATTO_NAME = (CASE WHEN ERT.IS_COMMON IS NULL THEN '' ELSE (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM GCF_CONTATTI WHERE ATTIVO='Y' AND ID_CONTATTO = ER.ID_CONTATTO) END)
        FROM EVA_REFERENCES ER INNER JOIN EVA_REFERENCE_TYPES ERT ON ER.ID_EVA_REFERENCE_TYPES = ERT.ID_EVA_REFERENCE_TYPES
        WHERE ER.ID_EVENTO = @id AND ERT.MODULE_KORD_ID = 6 AND ERT.ATTIVO = 'Y'
        ORDER BY REF_NAME, REFERENCE_VALUE
        ";

    /// <summary>
    /// Mirrors SqlOutgoing with the key roles swapped. It matches ID_FOR_ALL to the id, takes the
    /// other record's key from ER.ID_EVENTO, and picks the label table by MODULE_KORD_ID.
    /// ID_FOR_ALL is returned under the alias ID_EVENTO.
    /// </summary>
    private static readonly string SqlIncoming = $@"
        SELECT 'LINK' AS RC_TYPE, ERT.MODULE_KORD_ID AS KORD_ID, ERT.REF_NAME, ER.ID_FOR_ALL AS ID_EVENTO,
          REFERENCE_VALUE = (CASE
            WHEN ERT.MODULE_KORD_ID = 5  THEN (SELECT RAGIONE_SOCIALE FROM GCF_ANAGRAFICA  WHERE ID_CONTO     = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 7  THEN (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM PER_ANAGRAFICA WHERE ID_DIPENDENTE = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 22 THEN (SELECT ISNULL(COD_CESPITE,'')+' '+ISNULL(DESCR_CESPITE,'') FROM CES_ANAGRAFICA WHERE ID_CESPITE = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 4  THEN (SELECT ISNULL(COD_ARTICOLO,'')+' '+ISNULL(DESCR_ARTICOLO,'') FROM ART_ANAGRAFICA WHERE ID_ARTICOLO = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 46 THEN (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM CIT_ANAGRAFICA WHERE ID_CITTADINI = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 6  THEN (SELECT DESCR_FUNZIONE FROM MSQ_FUNZIONI WHERE ID_FUNZIONE = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 38 THEN (SELECT ISNULL(COD_PROGETTO,'')+' - '+ISNULL(DESCR_PROGETTO,'') FROM PRG_PROGETTI WHERE ID_PROGETTO = ER.ID_EVENTO)
            WHEN ERT.MODULE_KORD_ID = 14 THEN (SELECT CONVERT(VARCHAR(10), ID_EVENTO)+' - '+ISNULL(NRO_EVENTO,'')+' - '+ISNULL(DESCR_TITOLO,'') FROM EVA_TESTATA_EVENTO WHERE ID_EVENTO = ER.ID_EVENTO)
          END),
          CONTATTO_NAME = (CASE WHEN ERT.IS_COMMON IS NULL THEN '' ELSE (SELECT ISNULL(COGNOME,'')+' '+ISNULL(NOME,'') FROM GCF_CONTATTI WHERE ATTIVO='Y' AND ID_CONTATTO = ER.ID_CONTATTO) END)
        FROM EVA_REFERENCES ER INNER JOIN EVA_REFERENCE_TYPES ERT ON ER.ID_EVA_REFERENCE_TYPES = ERT.ID_EVA_REFERENCE_TYPES
          -- Hidden event classes: the owner evento (IS_MODELLO <> 'Y') or modello evento (IS_MODELLO = 'Y'). An owner
          -- of any other module, or a missing owner row, leaves HE/HT NULL, which RowVisible treats as visible.
          LEFT JOIN EVA_TESTATA_EVENTO HE ON ERT.MODULE_KORD_ID = 14 AND ISNULL(ER.IS_MODELLO, 'N') <> 'Y' AND HE.ID_EVENTO = ER.ID_EVENTO
          LEFT JOIN EVA_TEMPL_TESTATA HT ON ERT.MODULE_KORD_ID = 14 AND ER.IS_MODELLO = 'Y' AND HT.ID_TEMPLATE_EVENTO = ER.ID_EVENTO
        WHERE ER.ID_FOR_ALL = @id AND ERT.KORD_APP = 6 AND ERT.ATTIVO = 'Y'
          AND {HiddenClass.RowVisible("HE")}
          AND {HiddenClass.RowVisible("HT")}
        ORDER BY REF_NAME, REFERENCE_VALUE
        ";

    public IReadOnlyList<FunzioneRiferimento> Outgoing(int idFunzione) => Query(SqlOutgoing, idFunzione);
    public IReadOnlyList<FunzioneRiferimento> Incoming(int idFunzione) => Query(SqlIncoming, idFunzione);

    /// <summary>
    /// ToList runs the mapping before the using declaration disposes of the connection at the end
    /// of the method. Each dynamic Dapper row is cast to a string-keyed dictionary so that FromRow
    /// can read columns by name.
    /// </summary>
    private IReadOnlyList<FunzioneRiferimento> Query(string sql, int id)
    {
        using var c = _db.Create();
        return c.Query(sql, new { id })
                .Select(r => FunzioneRiferimento.FromRow(DapperExtensions.AsDict((IDictionary<string, object>)r)))
                .ToList();
    }
}

public sealed record FunzioneRiferimento(
    string Direction, string RefName, int? KordId, string? ReferenceValue, string? ContattoName)
{
    /// <summary>
    /// A NULL RC_TYPE becomes an empty Direction. The other columns keep whatever Cols returns, so
    /// REFERENCE_VALUE is null when no CASE branch or lookup row matches.
    /// </summary>
    public static FunzioneRiferimento FromRow(IDictionary<string, object> r) => new(
        Cols.Str(r, "RC_TYPE") ?? "", Cols.Str(r, "REF_NAME"), Cols.Integer(r, "KORD_ID"),
        Cols.Str(r, "REFERENCE_VALUE"), Cols.Str(r, "CONTATTO_NAME"));
}
