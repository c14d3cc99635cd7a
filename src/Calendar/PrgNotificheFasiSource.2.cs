/*
 * Reads PRG project phases that have a planned start date, are still open, are flagged for
 * notification and are not suspended, and turns each row into a calendar Impegno. Query and
 * QueryScaduti both append a date condition and an optional user condition to the shared Base
 * SELECT, run it through Dapper and map each dynamic row with Map. The executor column falls back
 * to the project manager id when the phase manager has no matching user. Only Query checks the
 * notification options; QueryScaduti ignores them.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Syrilio.Common;
using Syrilio.Config;
using System.Data;

namespace Syrilio.Calendar
{
	// PRG notification phases with a start date, for users implicated in the project or in any
	// interface on the phase.
	public sealed class PrgNotificheFasiSource : IImpegnoSource
	{
		readonly CalendarPalette _palette;
		/// <summary>
		/// Base ends inside its WHERE clause, so every fragment appended after it must start with
		/// AND.
		/// </summary>
		const string Base = @"
        SELECT PF.ID_FASE, PF.DESCR_FASE, PF.DATA_INIZIO_PREV, PP.COD_PROGETTO, PP.ID_RESPONSABILE,
               ISNULL(VUD.ID_UTENTE, PP.ID_RESPONSABILE) AS ID_UTENTE_ESECUTORE
        FROM PRG_FASI PF
        INNER JOIN PRG_PROGETTI PP ON PP.ID_PROGETTO = PF.ID_PROGETTO
        LEFT JOIN V_UTENTI_DIPENDENTI VUD ON VUD.ID_DIPENDENTE = PF.ID_RESPONSABILE
        WHERE PF.DATA_INIZIO_PREV IS NOT NULL AND PF.DATA_FINE IS NULL
          AND PF.NOTIFICA = 'Y' AND PF.SOSPESA <> 'Y'";

		public int EventType => 2;
		public string Kind => "prg-fasi";

		public PrgNotificheFasiSource(CalendarPalette palette) => _palette = palette;

		static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : @"
        AND (VUD.ID_UTENTE IN @users OR PP.ID_RESPONSABILE IN @users
             OR EXISTS (
                 SELECT 1
                 FROM PRG_INTERF_FASI PIF
                 INNER JOIN PRG_INTERFACCE PIN ON PIN.ID_INTERF = PIF.ID_INTERF
                 LEFT JOIN V_UTENTI_DIPENDENTI VUDI ON VUDI.ID_DIPENDENTE = PIN.ID_DIPENDENTE
                 WHERE PIF.ID_FASE = PF.ID_FASE AND VUDI.ID_UTENTE IN @users
             ))";

		public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			if (!options.Notifiche.Show || !options.Notifiche.Prg) return Enumerable.Empty<Impegno>();
			var sql = Base + @"
          AND PF.DATA_INIZIO_PREV < @to AND PF.DATA_INIZIO_PREV >= @from" + UserFilter(users);
			var rows = conn.Query(sql, new { from, to, users });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}

		public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			var sql = Base + @"
          AND PF.DATA_INIZIO_PREV < @today" + UserFilter(users);
			// Truncating to the date makes the cutoff midnight, so phases planned for today are
			// not yet counted.
			var rows = conn.Query(sql, new { today = today.Date, users });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}

		Impegno Map(IDictionary<string, object?> r)
		{
			// A row without ID_FASE maps to id 0.
			long id = Cols.IntOr(r, "ID_FASE", 0);
			int? idUtExec = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
			// Legacy: riferimento a ore 9:00, durata 30 minuti (nessuna ora persistita).
			DateTime? st = Cols.Dt(r, "DATA_INIZIO_PREV")?.Date.AddHours(9);
			DateTime? en = st?.AddMinutes(30);
			string descr = CalendarText.JoinDash(Cols.Str(r, "COD_PROGETTO"), Cols.Str(r, "DESCR_FASE"));
			// The key combines event type 2, the phase id and the executor, so one phase reached
			// through different executors yields distinct keys.
			return new Impegno(Impegno.KeyFor(2, id, idUtExec), id, 2, 38, descr, st, en, false, 17, _palette.ColorForKord(38), idUtExec, descr);
		}
	}
}
