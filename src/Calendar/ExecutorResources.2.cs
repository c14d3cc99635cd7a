namespace Syrilio.Calendar;

public static class ExecutorResources
{
    /// Risorse target: esecutore, + responsabile se ha COPIA_RESP o non ha
    /// esecutore, filtrate sugli utenti visibili quando il filtro non è vuoto.
    /// Deduplica: esecutore==responsabile con COPIA_RESP → una volta sola.
    /// Senza target e senza filtro emette una risorsa null.
    public static IEnumerable<int?> Resolve(int? executorUser, int? responsibleUser,
        bool copiaResp, IReadOnlyCollection<int> visibleUsers)
    {
        // A list keeps emission order (executor first) and backs the duplicate check.
        var emitted = new List<int?>();

        void Take(int? user)
        {
            // Skipping a user already taken avoids emitting the same person twice when executor
            // and responsible coincide.
            if (user is null || emitted.Contains(user)) return;
            if (visibleUsers.Count > 0 && !visibleUsers.Contains(user.Value)) return;
            emitted.Add(user);
        }

        // 1. Esecutore se presente
        Take(executorUser);

        // 2. Responsabile se richiesto esplicitamente, o come fallback quando non c'è esecutore
        if (copiaResp || executorUser is null) Take(responsibleUser);

        // 3. Fallback senza filtro visibilità
        if (emitted.Count == 0 && visibleUsers.Count == 0) emitted.Add(null);

        // With a non-empty visibility filter the result can be empty; the null resource is emitted
        // only when there is no filter.
        return emitted;
    }
}
