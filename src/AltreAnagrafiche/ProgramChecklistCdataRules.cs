/*
 * Validates the custom field picked for each checklist question row against the field dictionary.
 * Validate first adds one message for each field id that is chosen on more than one row. It then
 * checks each row on its own: rows with no choice are skipped, and an unknown id gives one
 * message. A known field gives one message for each reason that Refusals yields. An empty result
 * means every row passed.
 */
using Syrilio.Cdata;

namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Limiti che la UI non potrebbe far rispettare, verificati sul dizionario CDATA che questa
/// anagrafica usa: la lista delle scelte filtra già i dati non scrivibili e non dipendenti,
/// ma è una lista, e una lista si aggira passando l'ID a mano. Lo stesso dato non si può
/// usare per due domande, né un dato di sola lettura, calcolato o dipendente.
/// </summary>
public static class ProgramChecklistCdataRules
{
    /// <summary>Gli errori di un insieme di righe, già in forma di messaggio.</summary>
    public static IReadOnlyList<string> Validate(
        IReadOnlyList<(int Riga, int? IdCdataDef)> rows,
        IReadOnlyDictionary<int, CdataFieldDef> fields)
    {
        var errors = new List<string>();

        // Null choices are filtered out before grouping, so blank rows never count as duplicates.
        // If rows 2 and 5 both choose id 7, they give one message listing "2, 5".
        foreach (var group in rows.Where(r => r.IdCdataDef is not null)
                                  .GroupBy(r => r.IdCdataDef!.Value)
                                  .Where(g => g.Count() > 1))
            errors.Add(
                $"Il dato personalizzato {Quoted(fields, group.Key)} è scelto in più righe ({string.Join(", ", group.Select(r => r.Riga))}): ogni dato può essere assegnato a una sola domanda.");

        foreach (var (riga, id) in rows)
        {
            if (id is not { } value) continue;
            if (!fields.TryGetValue(value, out var f))
            {
                errors.Add($"Riga {riga}: il dato personalizzato scelto non esiste più o non appartiene a questa anagrafica.");
                continue;
            }
            // A field that is both read-only and computed gives two messages for the same row.
            errors.AddRange(Refusals(f).Select(reason =>
                $"Riga {riga}: il dato personalizzato \"{f.Name}\" non si può usare perché {reason}."));
        }
        return errors;
    }

    public static IEnumerable<string> Refusals(CdataFieldDef f)
    {
        if (f.Def.ReadOnly) yield return "è in sola lettura";
        if (f.Def.Computed) yield return "è calcolato";
        if (ComboSpec.Parse(f.CmbValue).DependsOn is not null) yield return "dipende da un altro dato (DEPENDSON)";
    }

    /// <summary>
    /// Falls back to the word "scelto" for an id that is not in the dictionary, so the duplicate
    /// message still reads as a sentence.
    /// </summary>
    private static string Quoted(
        IReadOnlyDictionary<int, CdataFieldDef> fields, int id) =>
        fields.TryGetValue(id, out var f) ? $"\"{f.Name}\"" : "scelto";
}
