using Syrilio.Common;
using Dapper;
using Syrilio.Config;
using Syrilio.Privilegi;

namespace Syrilio.PostaInArrivo;

/// <summary>
/// Il gate della Posta in Arrivo: un bit dei privilegi (pers5) E almeno un IMAP
/// dell'utente (NGT_USER_SMTP — le caselle stanno per utente).
/// </summary>
public class PostaAccess
{
	private readonly PrivilegiRepository _privilegi;
	private readonly IDbConnectionFactory _db;

	public PostaAccess(PrivilegiRepository privilegi, IDbConnectionFactory db)
	{
		_privilegi = privilegi;
		_db = db;
	}

	/// <summary>
	/// Needs both privilege bit Pers5 on Kord 10 and a mailbox of the user's own. &amp;&amp; checks
	/// the privilege first, so the query runs only when the bit is set.
	/// </summary>
	public virtual bool IsEnabled(int userId)
		=> _privilegi.PersFlagsForKordApp(userId, 10).Pers5 && HasOwnImap(userId);

	public virtual void Require(int userId)
	{
		if (!IsEnabled(userId)) throw ApiException.Forbidden("Posta in arrivo non disponibile per questo utente.");
	}

	private bool HasOwnImap(int userId)
	{
		using var conn = _db.Create();
		// A NULL or whitespace-only IMAP_HOST counts as no mailbox.
		return conn.ExecuteScalar<int>("""
			SELECT CASE WHEN EXISTS (SELECT 1 FROM NGT_USER_SMTP
				WHERE ID_UTENTE = @userId AND LTRIM(RTRIM(ISNULL(IMAP_HOST, ''))) <> '') THEN 1 ELSE 0 END
			""",
			new { userId }) == 1;
	}
}
