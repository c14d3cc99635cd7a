/*
 * Keeps the notification status rows of one maintenance program in step with its enabled
 * notification types. Recipients and statuses are found by KORD_APP=22, MAIN_ID=cespiteId and
 * DETAIL_ID=programId. Flags become type letters, and each recipient gets one pending row (STATUS
 * 4) per enabled type. Every method passes the caller's transaction, so all its statements commit
 * or roll back with the caller's work.
 */
using System.Data;
using Dapper;
using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.AltreAnagrafiche;

static class ProgramNotifications
{
	const string ProgramRecipientsSql = """
		SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
		            WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId
		""";

	/// <summary>
	/// Links open 'C' rows of this program's recipients to the closed intervento and sets their
	/// STATUS to 1. A non-null SUB_ID marks a row as already linked.
	/// </summary>
	internal const string ReleaseOnCloseSql = """
		UPDATE NTF_STATUS SET SUB_ID=@interventoId,STATUS=1
		            WHERE NOTIFICATION_TYPE='C' AND SUB_ID IS NULL AND ID_RECIPIENT IN (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
		            WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId)
		""";

	/// <summary>
	/// Removes only pending rows of the other four types. 'C' rows and rows in other states stay.
	/// </summary>
	internal const string DropPendingSql = """
		DELETE FROM NTF_STATUS
		            WHERE NOTIFICATION_TYPE IN ('P','E','D','R') AND STATUS=4 AND ID_RECIPIENT IN (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
		            WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId)
		""";

	/// <summary>
	/// Types are added in a fixed order. With no flag set, the list is empty.
	/// </summary>
	internal static List<string> EnabledTypes(bool onClose, bool onExecution, bool inAdvance, bool delays, bool delaysContinue)
	{
		var types = new List<string>();
		if (onClose) types.Add("C");
		if (onExecution) types.Add("E");
		if (inAdvance) types.Add("P");
		if (delays) types.Add("D");
		if (delaysContinue) types.Add("R");
		return types;
	}

	/// <summary>
	/// Reads each flag column of a program row with Cols.IsY.
	/// </summary>
	internal static List<string> EnabledTypes(IDictionary<string, object?> program)
		=> EnabledTypes(Cols.IsY(program, "NOTIFY_ONCLOSE"), Cols.IsY(program, "NOTIFY_ONEXECUTION"),
			Cols.IsY(program, "NOTIFY_INADVANCE"), Cols.IsY(program, "NOTIFY_DELAYS"), Cols.IsY(program, "NOTIFY_DELAYS_CONTINUE"));

	/// <summary>
	/// Deletes the statuses of every type but keeps the recipients.
	/// </summary>
	internal static void ClearStatuses(IDbConnection conn, IDbTransaction? tx, int cespiteId, int programId)
		=> conn.Execute("""
			DELETE FROM NTF_STATUS WHERE ID_RECIPIENT IN (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
			            WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId)
			""", new { cespiteId, programId }, tx);

	internal static void DeleteRecipients(IDbConnection conn, IDbTransaction? tx, int cespiteId, int programId, params string[] types)
		=> conn.Execute("""
			DELETE FROM NTF_RECIPIENTS WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId
			            AND RECIPIENT_TYPE IN @types
			""", new { cespiteId, programId, types }, tx);

	internal static void InsertStatusesFromDb(IDbConnection conn, IDbTransaction? tx, int cespiteId, int programId)
	{
		// Dapper's QueryFirst throws if the program row does not exist.
		var program = conn.QueryFirst("""
			SELECT NOTIFY_ONCLOSE,NOTIFY_ONEXECUTION,NOTIFY_INADVANCE,
			            NOTIFY_DELAYS,NOTIFY_DELAYS_CONTINUE FROM MAN_PRG_OPERAZIONI
			            WHERE ID_CESPITE=@cespiteId AND ID_PROG_OPERAZIONE=@programId
			""", new { cespiteId, programId }, tx);
		InsertStatuses(conn, tx, cespiteId, programId, EnabledTypes(((IDictionary<string, object?>)program).AsDict()));
	}

	internal static void InsertStatuses(IDbConnection conn, IDbTransaction? tx, int cespiteId, int programId, IReadOnlyList<string> types)
	{
		// With no types, no statement runs and nothing is inserted.
		if (types.Count == 0) return;
		// Pairs each recipient with each requested letter. For example, 3 recipients with types C
		// and P give 6 rows.
		conn.Execute("""
			INSERT INTO NTF_STATUS (ID_RECIPIENT,NOTIFICATION_TYPE,STATUS)
			            SELECT R.ID_RECIPIENT,T.TYPE,4 FROM (SELECT ID_RECIPIENT FROM NTF_RECIPIENTS
			            WHERE KORD_APP=22 AND MAIN_ID=@cespiteId AND DETAIL_ID=@programId) R
			            CROSS JOIN (VALUES ('C'),('E'),('P'),('D'),('R')) T(TYPE) WHERE T.TYPE IN @types
			""", new { cespiteId, programId, types }, tx);
	}

	internal static void OnInterventoClosed(IDbConnection conn, IDbTransaction? tx, int cespiteId, int programId,
		int interventoId, IReadOnlyList<string> rearmTypes)
	{
		conn.Execute(ReleaseOnCloseSql, new { cespiteId, programId, interventoId }, tx);
		conn.Execute(DropPendingSql, new { cespiteId, programId }, tx);
		// Runs after the drop, so fresh pending rows are not deleted. Runs after the release, so
		// new 'C' rows stay unlinked.
		InsertStatuses(conn, tx, cespiteId, programId, rearmTypes);
	}
}
