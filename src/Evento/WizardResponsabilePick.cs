/*
 * Derives the event's responsible user id from the resolve status and the user's optional pick,
 * failing with a "responsabile" validation error otherwise.
 */
namespace Syrilio.Evento;

using Common;
using Syrilio.Evento.Creation;

/// <summary>Determina l'id del responsabile dell'evento: ResolveService + eventuale scelta dell'utente.</summary>
public static class WizardResponsabilePick
{
    public static int Resolve(ResolveResponsabileResult resp, int? picked)
    {
        switch (resp.Status)
        {
            case "Resolved" when resp.IdUtente is int id && id > 0:
                return id;
            case "NeedsUserPick" when picked is int id && id > 0:
                return id;
            // The pick must match a candidate: picked 7 with candidates 3 and 7 returns 7; picked
            // 5 throws.
            case "NeedsFunctionMemberPick" when picked is int id && id > 0:
                foreach (var c in resp.Candidates)
                    if (c.IdUtente == id) return id;
                throw ApiException.Validation("responsabile",
                    "Il responsabile selezionato non fa parte della funzione responsabile del modello.");
        }
        // Reached for unknown statuses, or for a missing or non-positive id in any case.
        throw ApiException.Validation("responsabile",
            "Il responsabile dell'evento non è determinabile: selezionalo.");
    }
}
