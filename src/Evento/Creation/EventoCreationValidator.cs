/*
 * Field checks for online creation that need no database access. Validate gathers every error in
 * one list; EnsureClasseVisible throws instead.
 */
using Syrilio.Common;

namespace Syrilio.Evento.Creation;

public sealed record CreationError(string Field, string Message);

/// <summary>
/// Pure field validation of online event creation. Errors are
/// returned as a list for a single validation response.
/// </summary>
public static class EventoCreationValidator
{
    public static readonly CreationError ClasseNonDisponibile = new(
        "modelloId", "Il modello appartiene a una classe non disponibile");

    public static List<CreationError> Validate(ModelloCreationInfo m, EventoCreationInput input)
    {
        // A hidden class returns only this error and skips the other checks.
        if (m.ClasseHidden) return [ClasseNonDisponibile];
        var e = new List<CreationError>();
        if (!m.Attivo) e.Add(new("modelloId", "Il modello non è attivo."));
        if (input.DataEvento == default) e.Add(new("dataEvento", "Data non valida."));
        // The modello's value takes precedence over the input's; null and 0 both count as missing.
        if ((m.IdAmbito ?? input.IdAmbito) is null or 0)
            e.Add(new("idAmbito", "E' necessario inserire un valore"));
        if ((m.IdTipologia ?? input.IdTipologia) is null or 0)
            e.Add(new("idTipologia", "E' necessario inserire un valore"));
        if (input.IdUtenteResp is null or 0)
            e.Add(new("idUtenteResp", "Il responsabile deve essere definito."));
        return e;
    }

    /// <summary>Hidden-class modello: rejected by the creation services.</summary>
    public static void EnsureClasseVisible(bool classeHidden)
    {
        if (classeHidden)
            throw ApiException.Validation(ClasseNonDisponibile.Field, ClasseNonDisponibile.Message);
    }
}
