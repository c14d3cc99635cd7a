namespace Syrilio.Documenti;

/// <summary>
/// Choice of the record's references for "new from template": per referenced kind (KordApp) one
/// candidate gives the ids of <see cref="ModelloUniqueRef"/>. A kind with a single candidate takes
/// it; a kind with several is a choice group, and the caller names the chosen reference
/// (<c>IdRef</c>) by kind. Kinds outside the template's references are left out.
/// </summary>
public static class ModelloRefSelection
{
    private static readonly IReadOnlyDictionary<int, string> KordNames = new Dictionary<int, string>
    {
        [4] = "Articoli",
        [5] = "Clienti e Fornitori",
        [6] = "Funzioni",
        [7] = "Personale",
        [14] = "Eventi",
        [22] = "Altre anagrafiche",
        [38] = "Progetti",
        [46] = "Privati",
    };

    /// <summary>The kinds with more than one candidate, in the candidates' order.</summary>
    public static IReadOnlyList<ModelloRefChoiceGroup> ChoiceGroups(IReadOnlyList<ModelloRefCandidate> candidates) =>
        candidates
            .Where(c => KordNames.ContainsKey(c.KordApp))
            .GroupBy(c => c.KordApp)
            .Where(g => g.Count() > 1)
            .Select(g => new ModelloRefChoiceGroup(g.Key, KordNames[g.Key], g.ToList()))
            .ToList();

    /// <summary>
    /// The ids of the chosen candidates. Throws <see cref="ArgumentException"/> when a choice names a
    /// reference that is not a candidate of its kind, or when a kind with several candidates has no choice.
    /// </summary>
    public static ModelloUniqueRef Resolve(IReadOnlyList<ModelloRefCandidate> candidates, IReadOnlyDictionary<int, int>? scelte)
    {
        scelte ??= new Dictionary<int, int>();
        var result = ModelloUniqueRef.None;
        foreach (var g in candidates.Where(c => KordNames.ContainsKey(c.KordApp)).GroupBy(c => c.KordApp))
        {
            ModelloRefCandidate chosen;
            if (scelte.TryGetValue(g.Key, out var idRef))
            {
                chosen = g.FirstOrDefault(c => c.IdRef == idRef)
                    ?? throw new ArgumentException($"Riferimento {idRef} non valido per {KordNames[g.Key]}.");
            }
            else if (g.Count() == 1)
            {
                chosen = g.First();
            }
            else
            {
                throw new ArgumentException($"Scegliere un riferimento per {KordNames[g.Key]}.");
            }
            result = With(result, chosen);
        }
        return result;
    }

    private static ModelloUniqueRef With(ModelloUniqueRef r, ModelloRefCandidate c) => c.KordApp switch
    {
        5 => r with { IdConto = c.IdForAll, IdContatto = c.IdContatto ?? 0 },
        7 => r with { IdDipendente = c.IdForAll },
        22 => r with { IdCespite = c.IdForAll },
        4 => r with { IdArticolo = c.IdForAll },
        46 => r with { IdCittadini = c.IdForAll },
        6 => r with { IdFunzione = c.IdForAll },
        38 => r with { IdProgetto = c.IdForAll },
        14 => r with { IdEvento = c.IdForAll },
        _ => r,
    };
}
