/*
 * Holds the query behind a disposition's calendar popup. It reads one EVA_ATTIVITA row by @id and
 * joins it to its event header and to lookups for type, class, ambit, typology, responsible user
 * and executor. The result takes the shape of the DisposizioneDettaglio record. The executor name
 * comes from the employee view when IS_FUNCTION is 'N' and from MSQ_FUNZIONI when it is 'Y'; each
 * of those joins is gated on the flag, so at most one of them matches. The HiddenClass.RowVisible
 * condition on the event is appended to the WHERE, so an event it rejects returns no row at all.
 */
using Dapper;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>
/// Detail of a disposition of an event as shown in the calendar popup.
/// </summary>
public sealed record DisposizioneDettaglio(
    long? IdAttivita, long? IdEvento, string? DescrAttivita, DateTime DataPrevista, DateTime? DataEffettiva,
    int? IdTipoAttivita, string? DescrTipoAttivita, string? OraPrevista, string? OrarioFine,
    string? DescrTitolo, string? NroEvento, string? Riferimenti, string? Descrizione, bool DescrizioneIsHtml,
    string? ClasseAmbito, string? DescrTipologia, string? Responsabile, string? Esecutore, string? Stato);

/// <summary>
/// DESCRIZIONE prefers the HTML text and DESCRIZIONE_IS_HTML reports which one was picked.
/// CLASSE_AMBITO becomes '-' when class and ambit are both missing, since only ' - ' is left to
/// trim. STATO labels event states 1, 2, 3 and 9, and gives an empty string for any other value.
/// </summary>
public sealed class DisposizioneDettaglioRepository(IDbConnectionFactory db)
{
    private readonly IDbConnectionFactory _db = db;

    /// <summary>The popup of one disposition; null when it does not exist or its event is hidden.</summary>
    public DisposizioneDettaglio? Get(long id)
    {
        using var conn = _db.Create();
        var row = conn.Query(Sql, new { id }).FirstOrDefault();
        if (row is null) return null;
        var r = ((IDictionary<string, object?>)row).AsDict();
        return new DisposizioneDettaglio(
            Cols.Integer(r, "ID_ATTIVITA"), Cols.Integer(r, "ID_EVENTO"), Cols.Str(r, "DESCR_ATTIVITA"),
            Cols.Dt(r, "DATA_PREVISTA") ?? default, Cols.Dt(r, "DATA_EFFETTIVA"),
            null, Cols.Str(r, "DESCR_TIPO_ATTIVITA"),
            TimeUtil.FractionOfDayToLocalTime(Cols.Dbl(r, "ORA_PREVISTA"))?.ToString("HH:mm"),
            TimeUtil.FractionOfDayToLocalTime(Cols.Dbl(r, "ORARIO_FINE"))?.ToString("HH:mm"),
            Cols.Str(r, "DESCR_TITOLO"), Cols.Str(r, "NRO_EVENTO"),
            Cols.Str(r, "RIFERIMENTI"), Cols.Str(r, "DESCRIZIONE"), Cols.IntOr(r, "DESCRIZIONE_IS_HTML") == 1,
            Cols.Str(r, "CLASSE_AMBITO"), Cols.Str(r, "DESCR_TIPOLOGIA"), Cols.Str(r, "RESPONSABILE"),
            Cols.Str(r, "ESECUTORE"), Cols.Str(r, "STATO"));
    }

    // The popup of a disposition. RowVisible-gated: a hidden event must not open.
    internal static readonly string Sql = """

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
        WHERE EA.ID_ATTIVITA = @id
        """ + " AND " + HiddenClass.RowVisible("ETE");
}
