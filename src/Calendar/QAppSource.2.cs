/*
 * Reads active NGT_QAPPS_DATA rows with KORD_ID 43 whose MAIN_ID user holds a privilege on the
 * row's application, together with the colour of their style, and maps them to Impegno values.
 * Query and QueryScaduti add a date condition, an optional user condition and the Qapp-selection
 * condition to Base, and neither checks a show option. Map flattens the description, picks a
 * colour, builds an icon URL and, when possible, a Qapp target.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Syrilio.Common;
using Syrilio.Config;
using System.Data;

namespace Syrilio.Calendar
{
	// Qapp records of NGT_QAPPS_DATA (default Qapps plus the explicitly selected ones),
	// with the colour and icon of their style.
	public sealed class QAppSource : IImpegnoSource
	{
		readonly CalendarPalette _palette;

		public int EventType => 10;
		public string Kind => "qapp";

		public QAppSource(CalendarPalette palette) => _palette = palette;

		/// <summary>
		/// Because of the privilege join, NP.ID_UTENTE equals MAIN_ID, so this filters by the
		/// record's owner. An empty list adds nothing.
		/// </summary>
		static string UserFilter(IReadOnlyCollection<int> u) => u.Count == 0 ? "" : " AND NP.ID_UTENTE IN @users";

		/// <summary>
		/// Default Qapps are always included: with no selection only they are shown, and with a
		/// selection the selected applications are added to them.
		/// </summary>
		static string QappFilter(IReadOnlyCollection<int> selected)
			=> selected.Count == 0
				? " AND NA.DEFAULT_QAPP = 'Y'"
				: " AND (NQD.ID_APPLICAZIONE IN @qapps OR NA.DEFAULT_QAPP = 'Y')";

		/// <summary>
		/// All joins are inner, so a row without a style for the same application, without an
		/// application or without a privilege for its owner is never returned.
		/// </summary>
		internal const string Base = @"
        SELECT NQD.ID_QAPP_DATA, NQD.GUID, NQD.DESCRIPTION, NQD.DETAIL, NQD.DATE, NQD.START_TIME, NQD.END_TIME,
               NQD.MAIN_ID, NQD.ID_APPLICAZIONE, NQD.STYLE_ID, NQS.COLOR, NQD.IS_SCADUTO,
               NP.ID_UTENTE AS ID_UTENTE_ESECUTORE
        FROM NGT_QAPPS_DATA NQD
        INNER JOIN NGT_QAPPS_STYLES NQS ON NQS.STYLE_ID = NQD.STYLE_ID AND NQS.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_APPLICAZIONI NA ON NA.ID_APPLICAZIONE = NQD.ID_APPLICAZIONE
        INNER JOIN NGT_PRIVILEGI NP ON NP.ID_APPLICAZIONE = NA.ID_APPLICAZIONE AND NP.ID_UTENTE = NQD.MAIN_ID
        WHERE NQD.KORD_ID = 43 AND NQD.ACTIVE = 'Y'";

		public IEnumerable<Impegno> Query(IDbConnection conn, DateTime from, DateTime to, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			var qapps = options.SelectedQapps;
			var sql = Base + @" AND NQD.DATE < @to AND NQD.DATE >= @from" + UserFilter(users) + QappFilter(qapps);
			// Dapper expands the users and qapps collections into the IN lists. Parameters that no
			// fragment references are passed without being used.
			var rows = conn.Query(sql, new { from, to, users, qapps });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}

		public IEnumerable<Impegno> QueryScaduti(IDbConnection conn, DateTime today, IReadOnlyCollection<int> users, CalendarOptions options)
		{
			// Qapps flagged IS_SCADUTO = 'Y'.
			var qapps = options.SelectedQapps;
			// Unlike Query, this ignores the calendar range and needs both the IS_SCADUTO flag and
			// a date before midnight of today.
			var sql = Base + @" AND NQD.IS_SCADUTO = 'Y' AND NQD.DATE < @today" + UserFilter(users) + QappFilter(qapps);
			var rows = conn.Query(sql, new { today = today.Date, users, qapps });
			return rows.Select(r => Map(((IDictionary<string, object>)r).AsDict()));
		}

		// Mappatura NGT_QAPPS_DATA: DETAIL shown only when DESCRIPTION = Assenze; colore
		// da NGT_QAPPS_STYLES.COLOR (fallback: palette colour of kord 43); icon from
		// ID_APPLICAZIONE + STYLE_ID.
		internal Impegno Map(IDictionary<string, object?> r)
		{
			long id = Cols.IntOr(r, "ID_QAPP_DATA", 0);
			var times = EventTime.Combine(r, "DATE", "START_TIME", "END_TIME");
			// Carriage returns and line feeds become spaces, so descriptions stay on one line.
			var descrRaw = Cols.Str(r, "DESCRIPTION")?.Replace('\r', ' ').Replace('\n', ' ');
			var detail = Cols.Str(r, "DETAIL")?.Replace('\r', ' ').Replace('\n', ' ');
			string descr = CalendarText.JoinDash(
				descrRaw,
				string.Equals(descrRaw, "Assenze", StringComparison.OrdinalIgnoreCase) ? detail : null
			);
			int? colNum = Cols.Integer(r, "COLOR");
			string color = ColorUtil.PlainRgbToHexOrNull(colNum) ?? _palette.ColorForKord(43);
			int? idApp = Cols.Integer(r, "ID_APPLICAZIONE");
			string? styleId = Cols.Str(r, "STYLE_ID");
			// The style id is escaped because it goes into a query string. For example, style "a
			// b" with application 5 gives "/api/calendar/qapp-icon?app=5&style=a%20b".
			string? iconUrl = idApp.HasValue && !string.IsNullOrEmpty(styleId)
				? $"/api/calendar/qapp-icon?app={idApp}&style={Uri.EscapeDataString(styleId!)}"
				: null;
			int? idUtExec = Cols.Integer(r, "ID_UTENTE_ESECUTORE");
			// Qapp target only when guid, application and style are all present.
			string? qGuid = Cols.Str(r, "GUID");
			CalendarQappTarget? qapp = idApp.HasValue && !string.IsNullOrEmpty(qGuid) && !string.IsNullOrEmpty(styleId)
				? new CalendarQappTarget(qGuid!, idApp!.Value, styleId!)
				: null;
			// The key combines event type 10, the record id and the executor. The icon URL and
			// Qapp target are attached through the initializer.
			return new Impegno(
					Impegno.KeyFor(10, id, idUtExec), id, 10, 43,
					descr, times.Start, times.End, false, -1, color,
					idUtExec, descr) { IconUrl = iconUrl, Qapp = qapp };
		}
	}
}
