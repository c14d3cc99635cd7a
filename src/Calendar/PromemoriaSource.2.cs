/*
 * Loads DIS_PROMEMORIA reminders for the calendar. It joins in the executor, the inserting user,
 * the type and state, and, depending on KORD_APP, the linked item that supplies a display prefix.
 * Query and QueryScaduti both start from Base, append filters and turn each row into an Impegno
 * through Map. Query returns nothing when options.Prom.Show is false and also applies the
 * executor-status options. QueryScaduti ignores the options and returns open reminders with an
 * executor that started before today.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Syrilio.Common;
using Syrilio.Config;
using Syrilio.Evento.Domain;
using System.Data;

namespace Syrilio.Calendar
{
	// DIS_PROMEMORIA reminders/tasks, with executor-option filter.
	public sealed partial class PromemoriaSource : IImpegnoSource
	{
		readonly CalendarPalette _palette;

		public int EventType => 1;
		public string Kind => "promemoria";

		public PromemoriaSource(CalendarPalette palette) => _palette = palette;

		/// <summary>
		/// A reminder matches when either its inserting user or its executor's user is in the list.
		/// An empty list adds no restriction.
		/// </summary>
		static string UserFilter(IReadOnlyCollection<int> users)
		{
			if (users.Count == 0) return "";
			return " AND (DP.ID_UTENTE_INS IN @users OR VUD.ID_UTENTE IN @users)";
		}

		/// <summary>
		/// Each enabled option adds one OR-ed alternative. For example, NoEsec together with
		/// EsecAtt yields "AND ( (DP.ID_ESECUTORE IS NULL) OR ((DP.ID_ESECUTORE IS NOT NULL) AND
		/// (DP.DATA_CHIUSURA IS NOT NULL)) )", which hides assigned reminders that are still open.
		/// With no option enabled, the filter is empty and all three states are shown.
		/// </summary>
		static string EsecutoreFilter(PromOptions o)
		{
			var clauses = new List<string>();
			if (o.NoEsec) clauses.Add("(DP.ID_ESECUTORE IS NULL)");
			if (o.EsecNonAtt) clauses.Add("((DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NULL))");
			if (o.EsecAtt) clauses.Add("((DP.ID_ESECUTORE IS NOT NULL) AND (DP.DATA_CHIUSURA IS NOT NULL))");
			return clauses.Count == 0 ? "" : " AND ( " + string.Join(" OR ", clauses) + " ) ";
		}

		/// <summary>
		/// This is readonly rather than const because it concatenates the result of
		/// HiddenClass.Visible. ICONA encodes the same three states as EsecutoreFilter: 0 for no
		/// executor, 1 for assigned and open, 2 for assigned and closed. EVENT_COLORE is only set
		/// for KORD_APP 14: it takes the class colour when OPZIONI_COLORE is 'C' and the scope
		/// colour when it is 'A', and is NULL otherwise. Each item join is conditioned on its own
		/// KORD_APP, so PREFIX reads from at most one of them. The WHERE clause drops KORD_APP 43
		/// and keeps KORD_APP 14 rows only for active, visible event classes.
		/// </summary>
		internal static readonly string Base = @"
        SELECT DP.ID_PROMEMORIA, DP.KORD_APP, DP.ID_ITEM, DP.DESCR_PROMEMORIA,
               DP.DATA_INIZIO_PROMEMORIA, DP.DATA_FINE_PROMEMORIA, DP.DATA_CHIUSURA,
               DP.ID_ESECUTORE, DP.ID_UTENTE_INS, VUD.ID_UTENTE AS ID_UTENTE_ESECUTORE,
               DP.OPTIONS_DISP, DP.ORARIO_INIZIO, DP.ORARIO_FINE,
               NU.DESCR_UTENTE AS PROPOSED_BY, VUD.DESCR_DIPENDENTE AS EXECUTOR,
               DTP.DESCR_TIPO_PROMEMORIA AS ROW_TYPE, DSP.DESCR_STATO_PROMEMORIA AS ROW_STATE,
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
        WHERE DP.KORD_APP <> 43
          AND (DP.KORD_APP <> 14 OR (ECE.ATTIVA = 'Y' AND " + HiddenClass.Visible("ECE") + @"))
    ";

		const string RangeAndUser = @"
          AND DP.DATA_INIZIO_PROMEMORIA < @to
          AND ISNULL(DP.DATA_FINE_PROMEMORIA, DP.DATA_INIZIO_PROMEMORIA) >= @from
          /**users**/";

		public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			if (!options.Prom.Show) return Enumerable.Empty<Impegno>();
			// The executor filter sits between Base and the range so that every fragment continues
			// the same AND chain.
			var sql = Base + EsecutoreFilter(options.Prom) + RangeAndUser.Replace("/**users**/", UserFilter(users));
			var rows = conn.Query(sql, new { from, to, users });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}

		public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			// Reminders with an executor, still open and started before today.
			var sql = Base + @" AND DP.ID_ESECUTORE IS NOT NULL AND DP.DATA_CHIUSURA IS NULL
                            AND DP.DATA_INIZIO_PROMEMORIA < @today /**users**/"
				.Replace("/**users**/", UserFilter(users));
			// Truncating to the date means reminders starting any time today are not counted.
			var rows = conn.Query(sql, new { today = today.Date, users });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}
	}
}
