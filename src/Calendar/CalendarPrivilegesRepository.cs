using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Syrilio.Calendar;

/// Loads NGT_DISPOSIZIONI_PRIVILEGI rows where ID_UTENTE = @me. Distilled from
/// ControlloPrivilegiUtenteWM (src/main/appcontoreClass.pas); picked the subset
/// relevant to the Preferenze panel — gestisce/dispone/crea/aggiungi stay in
/// the raw privileges table, only the ones used by Calendar/Agenda/Preferenze
/// state are surfaced as the normalised CalendarPrivileges model.
public class CalendarPrivilegesRepository
{
	/// <summary>
	/// Only view and close flags are read, keyed by the other user whose agenda they cover.
	/// </summary>
	const string Sql = @"
        SELECT NDP.ID_ALTRO_UTENTE, NDP.VISUALIZZA, NDP.CHIUDE
        FROM NGT_DISPOSIZIONI_PRIVILEGI NDP
        WHERE NDP.ID_UTENTE = @me";

	public virtual CalendarPrivileges For(IDbConnection conn, int me)
	{
		// ToDictionary throws on a repeated ID_ALTRO_UTENTE, and the int cast throws on a null
		// one.
		var grants = conn.Query(Sql, new { me })
			.Select(r => (IDictionary<string, object?>)r)
			.ToDictionary(
				r => (int)r["ID_ALTRO_UTENTE"]!,
				r => (Visualizza: IsY(r, "VISUALIZZA"),
					  Chiude:     IsY(r, "CHIUDE")));
		// A user with no rows gets an empty grant map.
		return new CalendarPrivileges(me, grants);
	}

	/// <summary>
	/// Only the value Y counts as granted, ignoring case and surrounding spaces; null, other text
	/// or a non-string value are all false.
	/// </summary>
	static bool IsY(IDictionary<string, object?> row, string col) =>
		row.TryGetValue(col, out var v) && v is string s && s.Trim().Equals("Y", System.StringComparison.OrdinalIgnoreCase);
}
