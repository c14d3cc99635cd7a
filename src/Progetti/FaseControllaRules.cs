/*
 * Runs plausibility checks on a fase's dates, responsabile and progress against its project's
 * start and end dates, using only the parameters given. Validate calls Collect and throws one
 * ValidationMany carrying every collected error, while Collect returns the list so callers can
 * inspect it without an exception. Each message is prefixed with the text built by Label.
 */
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Fase date/responsabile plausibility checks. Pure static: parameters only, no I/O.
/// </summary>
public static class FaseControllaRules
{
    /// <summary>
    /// When codFase equals this value and the fase has no tipo, Collect returns no errors at all.
    /// </summary>
    private const string CodSottoscorta = "Progetto";

    /// <summary>Throws ApiException.ValidationMany when any check fails; all messages
    /// are collected, each with the field name it refers to (<c>dataInizio</c>,
    /// <c>idResponsabile</c>, …).</summary>
    public static void Validate(FaseEditForm f, string codFase, string descrTipoFase,
        bool hasTipo, DateTime? projInizio, DateTime? projFine)
    {
        var errors = Collect(f, codFase, descrTipoFase, hasTipo, projInizio, projFine);
        if (errors.Count > 0) throw ApiException.ValidationMany(errors);
    }

    /// <summary>
    /// Errors come back in the order the checks run, and one field can receive several messages.
    /// </summary>
    public static List<(string Field, string Msg)> Collect(FaseEditForm f, string codFase,
        string descrTipoFase, bool hasTipo, DateTime? projInizio, DateTime? projFine)
    {
        var errors = new List<(string, string)>();
        if (codFase == CodSottoscorta && !hasTipo) return errors; // sottoscorta: checks skipped

        // "Fase", the code and the tipo description.
        var tmpDescrFase = Label(codFase, descrTipoFase);

        // The project end only bounds the checks below when it is set and not earlier than a known
        // start; with start 10 Mar and end 1 Mar, no check compares against the end.
        bool projFineValid = projFine.HasValue && (!projInizio.HasValue || projFine >= projInizio);

        if (codFase != CodSottoscorta && !hasTipo)
            errors.Add(("idTipoFase", $"{tmpDescrFase}: non è stato definito il tipo."));
        // A fase that has a start date must also have a responsabile.
        if (f.DataInizio != null && f.IdResponsabile == null)
            errors.Add(("idResponsabile", $"{tmpDescrFase}: non è stato definito il responsabile."));

        if (projInizio.HasValue && f.DataInizio != null && f.DataInizio < projInizio)
            errors.Add(("dataInizio", $"{tmpDescrFase}: la data di inizio è minore della data di inizio progetto"));
        if (projFineValid
            && f.DataInizio != null && f.DataInizio > projFine)
            errors.Add(("dataInizio", $"{tmpDescrFase}: la data di inizio effettiva è maggiore della data di fine progetto"));

        if (f.DataInizio != null && f.DataFine != null && f.DataFine < f.DataInizio)
            errors.Add(("dataFine", $"{tmpDescrFase}: la data di fine effettiva è minore della data di inizio della fase"));

        // Unlike the other end-bound checks, this one also needs the project start to be set.
        if (projInizio.HasValue && projFineValid
            && f.DataFine != null && f.DataFine > projFine)
            errors.Add(("dataFine", $"{tmpDescrFase}: la data di fine effettiva è maggiore della data di fine progetto"));

        if (projFineValid
            && f.DataInizioPrev != null && f.DataInizioPrev > projFine)
            errors.Add(("dataInizioPrev", $"{tmpDescrFase}: la data di inizio prevista è maggiore della data di fine progetto"));

        if (f.DataInizioPrev != null && f.DataFinePrev != null && f.DataFinePrev < f.DataInizioPrev)
            errors.Add(("dataFinePrev", $"{tmpDescrFase}: la data di fine prevista è minore della data di inizio prevista della fase"));

        // Progress of 100 requires an actual end date.
        if (f.DataFine == null && f.PercAvanzamento == 100)
            errors.Add(("percAvanzamento", $"{tmpDescrFase}: non è stata indicata la data di fine effettiva"));
        // Conversely, once an end date is set, progress below 100 is rejected; for example,
        // DataFine set with 80 adds this error.
        if (f.DataFine != null && f.PercAvanzamento < 100)
            errors.Add(("percAvanzamento", $"{tmpDescrFase}: non è stata indicata la corretta percentuale di avanzamento"));

        return errors;
    }

    /// <summary>"Fase [elemento] [descrizione tipo]", blank parts skipped, ": " → " - ".</summary>
    public static string Label(string codFase, string descrTipoFase)
        => string.Join(" ", new[] { "Fase", codFase, descrTipoFase }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim().Replace(": ", " - ")));
}
