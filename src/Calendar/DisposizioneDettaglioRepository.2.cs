/*
 * Defines the single-row query for one activity, keyed by @id and joined to its event header and
 * to lookup tables for type, class, scope, typology, owner and executor. Only events accepted by
 * HiddenClass.RowVisible on alias ETE are returned. The repository holds just a connection factory
 * and this query text.
 */
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>
/// Dettaglio di una singola attività (disposizione) per l'aggancio Nottametro.
/// </summary>
public sealed class DisposizioneDettaglioRepository
{
    /// <summary>
    /// Connection factory supplied at construction; the instance keeps no other state.
    /// </summary>
    private readonly Syrilio.Config.IDbConnectionFactory _db;

    public DisposizioneDettaglioRepository(Syrilio.Config.IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// DESCRIZIONE prefers the HTML text, and DESCRIZIONE_IS_HTML is 1 only then. ESECUTORE reads
    /// the employee view when IS_FUNCTION is 'N' and otherwise the function. If class and scope are
    /// both missing, CLASSE_AMBITO trims ' - ' to '-'.
    /// </summary>
    internal static readonly string Sql = $"""
        SELECT EA.ID_ATTIVITA, EA.ID_EVENTO, EA.DESCR_ATTIVITA, EA.DATA_PREVISTA, EA.DATA_EFFETTIVA,
               EA.ORA_PREVISTA, EA.ORARIO_FINE,
               ETE.DESCR_TITOLO, ETE.NRO_EVENTO, ETE.RIFERIMENTI,
               ISNULL(ETE.DESCR_EVENTO_HTML, ETE.DESCR_EVENTO) AS DESCRIZIONE,
               CASE WHEN ETE.DESCR_EVENTO_HTML IS NULL THEN 0 ELSE 1 END AS DESCRIZIONE_IS_HTML,
               ETA.DESCR_TIPO_ATTIVITA,
               LTRIM(RTRIM(ISNULL(ECE.DESCR_CLASSE, '') + ' - ' + ISNULL(EAE.DESCR_AMBITO, ''))) AS CLASSE_AMBITO,
               ETI.DESCR_TIPOLOGIA,
               NU.DESCR_UTENTE AS RESPONSABILE,
               CASE WHEN EA.IS_FUNCTION = 'N' THEN VUD.DESCR_DIPENDENTE ELSE MF1.DESCR_FUNZIONE END AS ESECUTORE,
               CASE ETE.ID_STATO_EVENTO WHEN 1 THEN 'Immesso' WHEN 2 THEN 'In analisi'
                    WHEN 3 THEN 'In attuazione' WHEN 9 THEN 'Chiuso' ELSE '' END AS STATO
        FROM EVA_ATTIVITA EA
        INNER JOIN EVA_TESTATA_EVENTO ETE ON ETE.ID_EVENTO = EA.ID_EVENTO
        LEFT OUTER JOIN EVA_TIPI_ATTIVITA ETA ON ETA.ID_TIPO_ATTIVITA = EA.ID_TIPO_ATTIVITA
        LEFT OUTER JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE
        LEFT OUTER JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
        LEFT OUTER JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
        LEFT OUTER JOIN NGT_UTENTI NU ON NU.ID_UTENTE = ETE.ID_UTENTE_RESP
        LEFT OUTER JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'N'
        LEFT OUTER JOIN MSQ_FUNZIONI MF1 ON MF1.ID_FUNZIONE = EA.ID_RESP_ATTIVITA AND EA.IS_FUNCTION = 'Y'
        WHERE EA.ID_ATTIVITA = @id AND {HiddenClass.RowVisible("ETE")}
        """;
}
