/*
 * Turns checklist changes into refusals or writes without touching the database. Each change is
 * checked in order for a deleted question, a missing or non-editable field, checklist exclusion
 * reasons, a mandatory empty value, and finally conversion to the stored form. A change ends
 * either with refusals or with one write. Every row is checked, so all refusals are reported
 * together.
 */
using Syrilio.AltreAnagrafiche;
using Syrilio.Cdata;
using Syrilio.Common;

namespace Syrilio.Interventi;

/// <summary>Regole pure per i dati personalizzati del cespite in check list (tr28): domanda eliminata,
/// campo non più esistente o non modificabile, campo escluso dalla check list, valore obbligatorio e
/// conversione del valore nel formato memorizzato.</summary>
public static class InterventoChecklistCdataRules
{
	/// <summary>Una modifica a una riga della check list: solo il valore. Prior: valore corrente letto dal
	/// client all'apertura, usato per la verifica di lost-update.</summary>
	public sealed record Change(int Riga, int FieldId, bool Mandatory, string? Value, string? Prior,
		bool Deleted = false);

	/// <summary>Le righe modificate del cespite accertate e normalizzate (stored pronto).</summary>
	public sealed record Write(Change Change, Syrilio.Cdata.CdataDef Def, object? Stored);

	/// <summary>Solo i campi esistenti e modificabili dall'utente: anche se il client ha aggirato la UI
	/// i valori dei non modificabili non cambiano. Il valore è convertito con CdataWriteService.ToStored.</summary>
	public static (IReadOnlyList<(string Field, string Message)> Refusals, IReadOnlyList<Write> Writes)
		Evaluate(IReadOnlyList<Change> changes, IReadOnlyDictionary<int, Syrilio.Cdata.CdataFieldDef> fields,
			IReadOnlySet<int> editable)
	{
		var refusals = new List<(string Field, string Message)>();
		var writes = new List<Write>();
		foreach (var change in changes)
		{
			// Row 3 gives the key "cdata:3" and messages starting with "Riga 3: ".
			var key = "cdata:" + change.Riga;
			var prefix = $"Riga {change.Riga}: ";
			if (change.Deleted)
			{
				refusals.Add((key, prefix + "la domanda è stata eliminata da un altro utente: ricarica la check list."));
				continue;
			}
			// A missing definition and a non-editable field get the same message.
			if (!fields.TryGetValue(change.FieldId, out var fd) || !editable.Contains(change.FieldId))
			{
				refusals.Add((key, prefix + "il dato personalizzato della domanda non esiste più o non puoi modificarlo."));
				continue;
			}
			var name = fd.Name;
			var ok = true;
			// Every reason is reported before the row is skipped.
			foreach (var reason in ProgramChecklistCdataRules.Refusals(fd))
			{
				refusals.Add((key, prefix + $"il dato personalizzato \"{name}\" non si può modificare dalla check list perché {reason}."));
				ok = false;
			}
			if (!ok) continue;
			// Null and blank input both mean clearing the value, which is stored as null unless
			// the row is mandatory.
			var value = (change.Value ?? string.Empty).Trim();
			if (value.Length == 0)
			{
				if (change.Mandatory)
				{
					refusals.Add((key, prefix + $"il valore del dato personalizzato \"{name}\" è obbligatorio."));
					continue;
				}
				writes.Add(new Write(change, fd.Def, null));
				continue;
			}
			// A conversion failure raised as ApiException becomes a refusal for the row; other
			// exceptions propagate.
			try { writes.Add(new Write(change, fd.Def, CdataWriteService.ToStored(fd.Def, value))); }
			catch (ApiException e) { refusals.Add((key, prefix + e.Message)); }
		}
		return (refusals, writes);
	}
}
