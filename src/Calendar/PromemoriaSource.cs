/*
 * Builds and runs the SQL that reads company reminders from DIS_PROMEMORIA, both for the calendar
 * and for the overdue grid. Build produces one statement per mode, and each ends in a WHERE clause
 * so that callers can append more AND conditions. Query appends the executor selections, a
 * date-overlap test and the user filter. QueryScaduti appends a fixed overdue rule and the user
 * filter. Both bind their parameters through Dapper and hand every row, as a dictionary, to Map.
 */
using System.Data;
using Dapper;
using Syrilio.Config;
using Syrilio.Evento.Domain;

namespace Syrilio.Calendar;

/// <summary>Promemoria aziendali (DIS_PROMEMORIA).</summary>
public sealed partial class PromemoriaSource(CalendarPalette palette) : IImpegnoSource
{
    public int EventType => 1;
    public string Kind => "promemoria";

    /// <summary>Una sola colonna usuario: KORD_APP=38 → responsabile progetto, altrimenti inseritore.</summary>
    internal const string Inserter =
        "CASE DP.KORD_APP WHEN 38 THEN PRG.ID_RESPONSABILE ELSE DP.ID_UTENTE_INS END";

    // Promemorie visibili all'utente: inseritore (secondo la sorgente) o esecutore.
    const string RangeAndUser = @"
          AND DP.DATA_INIZIO_PROMEMORIA < @to
          AND ISNULL(DP.DATA_FINE_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA) >= @from
          /**users**/";

    /// <summary>
    /// Static field initializers run in textual order, and ReferenceColumns and ReferenceJoins are
    /// declared above Base and Scaduti, so they are already set when Build(true) runs; if they were
    /// still null, the concatenation would insert nothing and the grid would silently lose its
    /// extra fields. ReferenceColumns opens with a comma so it can follow DESCR_STATO_PROMEMORIA,
    /// and ReferenceJoins comes after the fixed joins because it uses their aliases. The WHERE
    /// drops KORD_APP 43, the code the QApp source reads, and keeps code 14 only for active,
    /// visible event classes; ECE joins through ETE, which matches code 14 only, so every other
    /// code passes through the OR.
    /// </summary>
    private static string Build(bool scaduti) =>
        // Base = visibilità del calendario; `scaduti` aggiunge le colonne e le JOIN della modalità elenco.
        @"
        SELECT DP.ID_PROMEMORIA, DP.KORD_APP, DP.ID_ITEM, DP.DESCR_PROMEMORIA,
               DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA, DP.DATA_CHIUSURA,
               DP.ID_ESECUTORE, DP.ID_UTENTE_INS, VUD.ID_UTENTE AS ID_UTENTE_ESECUTORE,
               DP.OPTIONS_DISP, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
               NU.DESCR_UTENTE AS PROPOSEDBY, VUD.DESCR_DIPENDENTE AS DESCR_ESECUTORE,
               DTP.DESCR_TIPO_PROMEMORIA, DSP.DESCR_STATO_PROMEMORIA" + (scaduti ? ReferenceColumns : "") + @",
               CASE WHEN DP.ID_ESECUTORE IS NULL THEN 0
                    ELSE CASE WHEN DP.DATA_CHIUSURA IS NULL THEN 1 ELSE 2 END END AS ICONA,
               CASE WHEN DP.KORD_APP = 14
                    THEN CASE WHEN ECE.OPZIONI_COLORE = 'C' THEN ECE.COLORE
                              WHEN ECE.OPZIONI_COLORE = 'A' THEN EAE.COLORE END END AS EVENT_COLORE,
               CASE DP.KORD_APP
                    WHEN 5  THEN GCF.RAGIONE_SOCIALE
                    WHEN 46 THEN LTRIM(RTRIM(ISNULL(CIT.COGNOME,'') + ' ' + ISNULL(CIT.NOME,'')))
                    WHEN 4  THEN ART.COD_ARTICOLO
                    WHEN 22 THEN CES.COD_CESPITE
                    WHEN 38 THEN PRG.COD_PROGETTO
                    WHEN 14 THEN ETE.NRO_EVENTO
                    WHEN 7  THEN LTRIM(RTRIM(ISNULL(PER.COGNOME,'') + ' ' + ISNULL(PER.NOME,'')))
                    WHEN 6  THEN FUN.COD_FUNZIONE
                    ELSE NULL END AS PREFIX
        FROM DIS_PROMEMORIA DP
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = DP.ID_ESECUTORE
        LEFT JOIN NGT_UTENTI NU ON NU.ID_UTENTE = DP.ID_UTENTE_INS
        LEFT JOIN DIS_TIPI_PROMEMORIA DTP ON DTP.ID_TIPO_PROMEMORIA = DP.ID_TIPO_PROMEMORIA
        LEFT JOIN DIS_STATI_PROMEMORIA DSP ON DSP.ID_STATO_PROMEMORIA = DP.ID_STATO_PROMEMORIA
        LEFT JOIN EVA_TESTATA_EVENTO ETE ON DP.KORD_APP = 14 AND ETE.ID_EVENTO = DP.ID_ITEM
        LEFT JOIN EVA_CLASSI_EVENTO ECE ON ECE.ID_CLASSE = ETE.ID_CLASSE
        LEFT JOIN EVA_AMBITI_EVENTO EAE ON EAE.ID_AMBITO = ETE.ID_AMBITO
        LEFT JOIN GCF_ANAGRAFICA GCF ON DP.KORD_APP = 5  AND GCF.ID_CONTO     = DP.ID_ITEM
        LEFT JOIN CIT_ANAGRAFICA CIT ON DP.KORD_APP = 46 AND CIT.ID_CITTADINI = DP.ID_ITEM
        LEFT JOIN ART_ANAGRAFICA ART ON DP.KORD_APP = 4  AND ART.ID_ARTICOLO  = DP.ID_ITEM
        LEFT JOIN CES_ANAGRAFICA CES ON DP.KORD_APP = 22 AND CES.ID_CESPITE   = DP.ID_ITEM
        LEFT JOIN PRG_PROGETTI   PRG ON DP.KORD_APP = 38 AND PRG.ID_PROGETTO  = DP.ID_ITEM
        LEFT JOIN PER_ANAGRAFICA PER ON DP.KORD_APP = 7  AND PER.ID_DIPENDENTE = DP.ID_ITEM
        LEFT JOIN MSQ_FUNZIONI   FUN ON DP.KORD_APP = 6  AND FUN.ID_FUNZIONE  = DP.ID_ITEM
        " + (scaduti ? ReferenceJoins : "") + @"
        WHERE DP.KORD_APP <> 43
          AND (DP.KORD_APP <> 14 OR (ECE.ATTIVA = 'Y' AND " + HiddenClass.Visible("ECE") + @"))
    ";

    // Filtro utenti: inseritore o esecutore tra i selezionati.
    internal static string UserFilter(IReadOnlyCollection<int> users) => users.Count == 0 ? "" :
        " AND ((" + Inserter + ") IN @users OR VUD.ID_UTENTE IN @users)";

    // Selezioni per esecutore.
    static string EsecutoreFilter(PromOptions o)
    {
        // Each flag adds one executor category, and the categories are ORed; they line up with the
        // ICONA values 0, 1 and 2 in the select. Example: with NoEsec and EsecAtt set, the result
        // is '(no executor) OR (executor and closed)', which hides assigned reminders that are
        // still open. With no flag set, the method returns an empty string and every reminder
        // stays in.
        var parts = new List<string>();
        if (o.NoEsec) parts.Add("(DP.ID_ESECUTORE IS NULL)");
        if (o.EsecNonAtt) parts.Add("((DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NULL))");
        if (o.EsecAtt) parts.Add("((DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NOT NULL))");
        return parts.Count == 0 ? "" : " AND ( " + string.Join(" OR ", parts) + " ) ";
    }

    public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to,
        IReadOnlyCollection<int> users, CalendarOptions options, bool grid = false)
    {
        var baseSql = grid ? Scaduti : Base;
        // When reminders are switched off in the options, the method returns an empty result
        // without touching the database. grid picks the statement that carries the reference
        // columns and joins.
        if (!options.Prom.Show) return [];
        // The date test checks for overlap with a half-open range: a reminder counts if it starts
        // before @to and ends on or after @from, and a missing end date is replaced by the start.
        // Example with @from 1 March and @to 8 March: a start of 28 February with no end fails; a
        // start of 28 February ending 2 March passes; a start of 8 March 00:00 fails. The
        // placeholder is a SQL comment, so replacing it with an empty user filter still leaves
        // valid SQL.
        var sql = baseSql + EsecutoreFilter(options.Prom) + RangeAndUser.Replace("/**users**/", UserFilter(users));
        // The anonymous object's property names bind to @from, @to and @users. Dapper's untyped
        // Query yields rows that implement IDictionary<string, object>, which is what makes the
        // cast valid. users is passed even when the SQL does not refer to it.
        return conn.Query(sql, new { from, to, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    /// <summary>Promemoria con esecutore, non chiusi e iniziati prima di oggi.</summary>
    public IEnumerable<Impegno> QueryScaduti(IDbConnection conn,
        DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
    {
        // An empty user list adds no clause, so reminders of all users come back. Otherwise Dapper
        // expands @users into one parameter per id, and a row matches when either the Inserter
        // user or the executor's user is in the list.
        var userFilter = UserFilter(users);
        // The overdue rule here is fixed and does not depend on the executor selections or the
        // Show flag: the reminder is assigned, not closed and started before today. Replace binds
        // only to the second literal, which is the one holding the placeholder.
        var sql = Scaduti + @" AND DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL
                            AND DP.DATA_INIZIO_PROMEMORIA < @today /**users**/".Replace("/**users**/", userFilter);
        // today.Date drops the time, so @today is midnight and a reminder that starts today is not
        // yet overdue. Example with today at 15:30: a start at 09:00 the same day fails the <
        // 00:00 test, while a start at 18:00 yesterday passes. No end date is checked.
        return conn.Query(sql, new { today = today.Date, users })
            .Select(r => Map(((IDictionary<string, object>)r).AsDict()));
    }

    // Colonne aggiuntive della modalità scaduti (griglia): responsabile, riferimento, tipo, stato e descrizione
    // dell'item collegato.
    private static readonly string ReferenceColumns = @", "
        + ScadutiSql.GridExtras("DP.DATA_CHIUSURA", "DP.DESCR_PROMEMORIA") + @",
               " + ScadutiSql.UserName(Inserter) + @" AS DESCR_RESPONSABILE,
               CASE DP.KORD_APP
                    WHEN 5  THEN CAST(GCF.RAGIONE_SOCIALE AS NVARCHAR(256))
                    WHEN 46 THEN CAST(ISNULL(CIT.COGNOME, '') + ' ' + ISNULL(CIT.NOME, '') AS NVARCHAR(256))
                    WHEN 4  THEN CAST(ART.DESCR_ARTICOLO AS NVARCHAR(256))
                    WHEN 22 THEN CAST(CES.DESCR_CESPITE AS NVARCHAR(256))
                    WHEN 38 THEN CAST(PRG.DESCR_PROGETTO AS NVARCHAR(256))
                    WHEN 14 THEN CAST(ETE.DESCR_TITOLO AS NVARCHAR(256))
                    WHEN 33 THEN CAST(SSI.DESCR_INDICATORE AS NVARCHAR(256))
                    WHEN 25 THEN CAST(VAL_GA.RAGIONE_SOCIALE AS NVARCHAR(256))
                    WHEN 7  THEN CAST(ISNULL(PER.COGNOME, '') + ' ' + ISNULL(PER.NOME, '') AS NVARCHAR(256))
                    WHEN 6  THEN CAST(FUN.DESCR_FUNZIONE AS NVARCHAR(256))
                    WHEN 8  THEN CAST(ORG.DESCR_ORGANIGRAMMA AS NVARCHAR(256)) END AS RIF,
               CASE DP.KORD_APP
                    WHEN 5  THEN CAST(GCF.COD_CONTO AS NVARCHAR(128))
                    WHEN 46 THEN CAST(CIT.CODICE AS NVARCHAR(128))
                    WHEN 4  THEN CAST(ART.COD_ARTICOLO AS NVARCHAR(128))
                    WHEN 22 THEN CAST(CES.COD_CESPITE AS NVARCHAR(128))
                    WHEN 38 THEN CAST(PRG.COD_PROGETTO AS NVARCHAR(128))
                    WHEN 14 THEN CAST(ETE.NRO_EVENTO AS NVARCHAR(128))
                    WHEN 33 THEN CAST(SSI.COD_INDICATORE AS NVARCHAR(128))
                    WHEN 25 THEN CAST(VAL_GA.COD_CONTO AS NVARCHAR(128))
                    WHEN 7  THEN CAST(PER.NRO_MATRICOLA AS NVARCHAR(128))
                    WHEN 6  THEN CAST(FUN.COD_FUNZIONE AS NVARCHAR(128)) END AS RIF_NRO,
               CASE DP.KORD_APP
                    WHEN 5  THEN GTC.DESCR_TIPO_CONTO
                    WHEN 46 THEN CTA.DESCR_TIPO_ANAGR
                    WHEN 4  THEN CASE ART.INTERNAL_EXTERNAL WHEN 1 THEN N'Aziendale' WHEN 2 THEN N'Concorrenza' END
                    WHEN 22 THEN CTC.DESCR_TIPO_CESPITE
                    WHEN 38 THEN PTP.DESCR_TIPO_PROGETTO
                    WHEN 14 THEN ECE.DESCR_CLASSE + ' ' + ECE.DESCR_AMBITO + ' ' + EAE.DESCR_AMBITO
                    WHEN 33 THEN STO.DESCR_TIPO_OBIETTIVO
                    WHEN 25 THEN VAL_VT.DESCR_TIPOLOGIA
                    WHEN 7  THEN PTA.DESCR_TIPO_ANAGR END AS TIPO_ITEM,
               CASE DP.KORD_APP
                    WHEN 5  THEN CASE GCF.STATO_CONTO WHEN 'A' THEN N'Attivo' WHEN 'C' THEN N'Chiuso'
                                                      WHEN 'P' THEN N'Potenziale' WHEN 'I' THEN N'Bloccato' END
                    WHEN 46 THEN CASE CIT.STATO WHEN 1 THEN N'Attivo' WHEN 2 THEN N'Chiuso' WHEN 3 THEN N'Potenziale' END
                    WHEN 4  THEN CASE ART.STATO WHEN 'A' THEN N'Attivo' WHEN 'O' THEN N'Obsoleto' WHEN 'N' THEN N'Non disponibile' END
                    WHEN 22 THEN CTS.DESCR_STATO_CESPITE
                    WHEN 14 THEN " + ScadutiSql.StatoEvento("ETE.ID_STATO_EVENTO") + @"
                    WHEN 25 THEN CASE VAL.STATO WHEN 'A' THEN N'In attuazione' WHEN 'C' THEN N'Chiuso' END
                    WHEN 7  THEN CASE PER.STATO WHEN 1 THEN N'Attivo' WHEN 2 THEN N'Licenz./chiuso' WHEN 3 THEN N'Potenziale' END
               END AS STATO_ITEM,
               CASE DP.KORD_APP
                    WHEN 22 THEN CTU.DESCR_UBICAZIONE
                    WHEN 14 THEN ETI.DESCR_TIPOLOGIA END AS DESCR_ITEM";

    /// <summary>JOIN aggiuntive della griglia «Scaduti».</summary>
    private static readonly string ReferenceJoins =
        @"
        LEFT JOIN GCF_TIPI_CONTO GTC ON GTC.ID_TIPI_CLIFOR = GCF.ID_TIPO_CONTO
        LEFT JOIN CIT_TIPI_ANAGR CTA ON CTA.ID_TIPO_ANAGR = CIT.ID_TIPO_ANAGR
        LEFT JOIN PRG_TIPI_PROGETTO PTP ON PTP.ID_TIPO_PROGETTO = PRG.ID_TIPO_PROGETTO
        LEFT JOIN EVA_TIPOLOGIE_EVENTO ETI ON ETI.ID_TIPOLOGIA = ETE.ID_TIPOLOGIA
        LEFT JOIN PER_TIPI_ANAGR PTA ON PTA.ID_TIPO_ANAGR = PER.ID_TIPO_ANAGR
        LEFT JOIN SSI_OBIETTIVI_INDICATORI SOI ON DP.KORD_APP = 33 AND SOI.ID_OBIETTIVO_INDICATORE = DP.ID_ITEM
        LEFT JOIN SSI_OBIETTIVI SO ON SO.ID_OBIETTIVO = SOI.ID_OBIETTIVO
        LEFT JOIN SSI_TIPI_OBIETTIVO STO ON STO.ID_TIPO_OBIETTIVO = SO.ID_TIPO_OBIETTIVO
        LEFT JOIN SSI_INDICATORI SSI ON SSI.ID_INDICATORE = SOI.ID_INDICATORE
        LEFT JOIN VFO_TESTATA_VAL VAL ON DP.KORD_APP = 25 AND VAL.ID_TESTATA_VAL = DP.ID_ITEM
        LEFT JOIN GCF_ANAGRAFICA VAL_GA ON VAL_GA.ID_CONTO = VAL.ID_CONTO
        LEFT JOIN VFO_TIPOLOGIE VAL_VT ON VAL_VT.ID_TIPOLOGIA = VAL.ID_TIPOLOGIA
        LEFT JOIN MSQ_ORGANIGRAMMI ORG ON DP.KORD_APP = 8 AND ORG.ID_ORGANIGRAMMA = DP.ID_ITEM" + ScadutiSql.CespiteLookups("CES");

    /// <summary>SQL base modalità calendario.</summary>
    internal static readonly string Base = Build(false);

    /// <summary>SQL base modalità elenco/griglia.</summary>
    private static readonly string Scaduti = Build(true);
}
