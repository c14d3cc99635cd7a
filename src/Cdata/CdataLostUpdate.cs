namespace Syrilio.Cdata;

/// <summary>
/// Lost-update check for CData saves, run against the values read back from the database.
/// </summary>
public static class CdataLostUpdate
{
    /// <summary>Confronto tra il valore di partenza, il valore che l'utente sta salvando
    /// e il valore attuale sul DB: un campo invariato si salta; se il DB coincide con
    /// l'inviato o con la partenza l'aggiornamento è legittimo; altrimenti è un conflitto
    /// (qualcuno è intervenuto nel frattempo).</summary>
    /// <param name="sent">Per ogni campo inviato: definizione, valore di partenza,
    /// valore inviato. Entrambi compatti: si normalizzano qui.</param>
    /// <param name="current">field → valore attuale sul DB, campi inviati inclusi.</param>
    /// <returns>I campi invariati, da escludere dal salvataggio.</returns>
    public static HashSet<int> Evaluate(
        IEnumerable<(CdataDef Def, string? LiveComp, string? SentComp)> sent,
        IReadOnlyDictionary<int, string?> current)
    {
        var unchanged = new HashSet<int>();
        var modified = new List<CdataDef>();
        foreach (var (def, liveComp, sentComp) in sent)
        {
            // Only the start and sent values go through FromInput. The current map is compared as
            // given, so it must already hold canonical values.
            var sentCanon = Key(def.Type, CdataValueCanon.FromInput(def.Type, sentComp));
            var liveCanon = Key(def.Type, CdataValueCanon.FromInput(def.Type, liveComp));

            // Invariato: salto silenzioso.
            if (string.Equals(sentCanon, liveCanon, StringComparison.Ordinal))
            {
                unchanged.Add(def.FieldId);
                continue;
            }
            // A field missing from current compares as null, or as "N" for booleans.
            current.TryGetValue(def.FieldId, out var currentComp);
            var currentCanon = Key(def.Type, currentComp);
            // With start "A" and sent "B": a database value of "B" or "A" passes, while "C" is a
            // conflict.
            if (string.Equals(currentCanon, sentCanon, StringComparison.Ordinal) ||
                string.Equals(currentCanon, liveCanon, StringComparison.Ordinal))
                continue; // già convergente o ancora allineata: aggiornamento legittimo
            modified.Add(def);
        }
        // Every conflicting field is collected first, so one message names them all. Nothing is
        // returned on conflict.
        if (modified.Count > 0) throw Common.ApiException.Conflict(ConflictMessage(modified));
        return unchanged;
    }

    /// <summary>Chiave di confronto: per i booleani null e 'N' valgono lo stesso,
    /// quindi si confrontano come 'N'.</summary>
    private static string? Key(CdataType type, string? canon)
    {
        if (type != CdataType.Boolean) return canon;
        // With this rule, start null and sent "N" count as unchanged.
        return canon ?? "N";
    }

    private static string ConflictMessage(List<CdataDef> defs)
    {
        // I nomi entrano nel messaggio mostrato all'utente:
        // gli apici segnalano all'utente che sono nomi di campi.
        var names = defs.Where(d => !string.IsNullOrWhiteSpace(d.Name))
            .Select(d => $"\"{d!.Name!.Trim()}\"").ToList();
        return names.Count switch
        {
            0 => "Dati personalizzati modificati da un altro utente: ricarica la scheda.",
            1 => $"Il dato personalizzato {names[0]} è stato modificato da un altro utente: ricarica la scheda.",
            _ => $"I dati personalizzati {string.Join(", ", names)} sono stati modificati da un altro utente: ricarica la scheda.",
        };
    }
}
