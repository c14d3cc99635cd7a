/*
 * Reads the current checklist answers from the typed history tables and turns checklist changes
 * into validated writes. Prepare loads the field definitions, applies the rules to the editable
 * set and runs the lost-update check before anything is written, throwing on any refusal. It
 * returns a Plan whose Apply opens one revision, writes each value to the live and history tables,
 * and then recomputes the formula fields touched by those writes into the same revision.
 */
using System.Data;
using Dapper;
using Syrilio.Cdata;
using Syrilio.Common;
namespace Syrilio.Interventi;

/// <summary>
/// I dati personalizzati del cespite all'interno di una check list (tr28). Un dato di check list è un
/// CDATA ordinario con Kord=22, raggiunto tramite CDATA_HIST_LIST: ne riusa i tipi, le validazioni,
/// la storia e le formule.
///
/// I valori vanno rievocati dalla storia (revisione = change-set: operatore, una domanda, più campi),
/// a livello di CESPITE.
/// </summary>
public static class InterventoChecklistCdata
{
	private const int Kord = 22;

	/// <summary>I valori (canonici) attuali dei campi indicati, per ciascuna domanda: il corrente, cioè
	/// l'ultima revisione della domanda. Gli assenti non compaiono.</summary>
	public static IReadOnlyDictionary<int, string> ReadValues(IDbConnection conn, IDbTransaction? tx,
		IReadOnlyList<(int QuestionId, int FieldId, int TypeCode)> questions)
	{
		var result = new Dictionary<int, string>();
		// Each value type has its own history table, so one query runs per type.
		foreach (var grp in questions.GroupBy(q => Syrilio.Cdata.CdataTypeExtensions.FromCode(q.TypeCode)))
		{
			var tableHist = grp.Key.HistValueTable();
			// A QuestionId repeated within one type makes ToDictionary throw.
			var byQuestion = grp.ToDictionary(q => q.QuestionId, q => q.FieldId);
			// The table name fills both the FROM clause and the ID_{0} key column; for each
			// question and field, the row with the highest history id (the newest revision) gets
			// RN=1.
			const string sql = @"SELECT ID_DOMANDE QuestionId,ID_CDATA_FLD FieldId,DATA Data
                    FROM (SELECT H.ID_DOMANDE,H.ID_CDATA_FLD,H.DATA,
                            ROW_NUMBER() OVER (PARTITION BY H.ID_DOMANDE,H.ID_CDATA_FLD ORDER BY H.ID_{0} DESC) RN
                          FROM {0} H JOIN CDATA_HIST_LIST L ON L.ID_CDATA_HIST_LIST=H.ID_CDATA_HIST_LIST
                          WHERE H.ID_DOMANDE IN @ids) X WHERE RN=1";
			foreach (var row in conn.Query<(int QuestionId, int FieldId, object Data)>(
				string.Format(sql, tableHist), new { ids = byQuestion.Keys.ToList() }, tx))
			{
				// A row counts only if its field is the one asked for that question, so answers
				// stored under another field are ignored.
				if (byQuestion.TryGetValue(row.QuestionId, out var fieldId) && fieldId == row.FieldId)
					result[row.QuestionId] =
						Syrilio.Cdata.CdataRepository.FormatValue(grp.Key, row.Data);
			}
		}
		return result;
	}

	/// <summary>Il piano di una modifica di check list: modificabilità e lost-update valutati SUBITO
	/// (errore di validazione all'atto della preparazione). È separato da Apply perché la validazione
	/// precede la scrittura dei dati.</summary>
	public static Plan Prepare(IDbConnection conn, IDbTransaction? tx, int cespiteId,
		IReadOnlyList<InterventoChecklistCdataRules.Change> changes,
		Func<IReadOnlySet<int>> editable)
	{
		// With no changes, neither the field definitions nor the editable callback are touched.
		if (changes.Count == 0) return Plan.Empty;
		var fields = Syrilio.Cdata.CdataFieldDef.Load(conn, tx, Kord, true);
		var (refusals, writes) = InterventoChecklistCdataRules.Evaluate(changes, fields, editable());
		// One refusal rejects the whole set, so nothing is written partially.
		if (refusals.Count > 0) throw ApiException.ValidationMany(refusals);
		// Only changes that carry the value the client saw take part in the lost-update
		// comparison, and the live values are read here without locking.
		var affected = writes.Where(w => w.Change.Prior != null).ToList();
		if (affected.Count > 0)
		{
			var current = CdataWriteRepository.ReadLiveCanonValuesIn(cespiteId,
				[.. affected.Select(w => (w.Def.FieldId, w.Def.Type)).Distinct()], conn, tx, forUpdate: false);
			CdataLostUpdate.Evaluate(
				affected.Select(w => (w.Def, w.Change.Value, w.Change.Prior)), current);
		}
		return new Plan(writes, [.. fields.Values]);
	}

	private static void Write(IDbConnection conn, IDbTransaction? tx, int cespiteId, int histId,
		int fieldId, CdataType type, object? stored, int questionId)
	{
		var tableValues = type.ValueTable();
		var tableHist = type.HistValueTable();
		// A null stored value clears the live value; any other value is inserted or updated.
		if (stored == null)
			CdataWriteRepository.DeleteIn(cespiteId, fieldId, tableValues, conn, tx, false);
		else
			CdataWriteRepository.UpsertIn(cespiteId, fieldId, tableValues, stored, conn, tx, false);
		// History gets a row for every write, a cleared value included, so the newest revision
		// read back by ReadValues is the cleared one.
		conn.Execute(
			$"INSERT INTO {tableHist} (ID_CDATA_HIST_LIST,ID_CDATA_FLD,DATA,ID_DOMANDE) " +
			"VALUES (@histId,@fieldId,@stored,@questionId)",
			new { histId, fieldId, stored, questionId }, tx);
	}

	/// <summary>Il piano di una modifica di check list: le scritture validate e le definizioni dei campi
	/// del Kord, usate per ricalcolare le formule del cespite.</summary>
	public sealed record Plan(
		IReadOnlyList<InterventoChecklistCdataRules.Write> Writes,
		IReadOnlyList<Syrilio.Cdata.CdataFieldDef> Fields)
	{
		internal static readonly Plan Empty = new([], []);

		/// <summary>Scrive i valori in una nuova revisione, poi ricalcola le formule coinvolte dai campi
		/// scritti e le registra nella stessa revisione, sulla domanda della prima modifica.</summary>
		public void Apply(IDbConnection conn, IDbTransaction? tx, int cespiteId, int userId,
			Func<InterventoChecklistCdataRules.Change, int> questionIdOf)
		{
			// An empty plan creates no revision.
			if (Writes.Count == 0) return;
			var histId = CdataHistoryRepository.NewRevision(Kord, cespiteId, userId, conn, tx);
			foreach (var w in Writes)
				InterventoChecklistCdata.Write(conn, tx, cespiteId, histId,
					w.Def.FieldId, w.Def.Type, w.Stored, questionIdOf(w.Change));
			// The scope comes from the written field ids; when it affects no formula, the revision
			// holds only the writes.
			var scope = ChecklistCdataCalc.ScopeOf(Fields, [.. Writes.Select(w => w.Def.FieldId)]);
			if (scope.Affected.Count == 0) return;
			// Formula results are recorded under the first change's question.
			var questionId = questionIdOf(Writes[0].Change);
			// These values are read after the writes above, so formulas see the new values; only
			// the fields the scope reads are fetched.
			var current = CdataWriteRepository.ReadLiveCanonValuesIn(cespiteId,
				[.. Fields.Where(f => scope.Reads.Contains(f.Def.FieldId))
					.Select(f => (f.Def.FieldId, f.Def.Type))], conn, tx, false);
			// Every recomputed value is written as a Float (computed fields share the float tables).
			foreach (var (fieldId, stored) in ChecklistCdataCalc.Recompute(Fields, current, scope))
				InterventoChecklistCdata.Write(conn, tx, cespiteId, histId,
					fieldId, CdataType.Float, stored, questionId);
		}
	}
}
