using Syrilio.Cdata;
using Syrilio.Common;

namespace Syrilio.Evento;

/// <summary>
/// Filtro dei campi personalizzati mostrati dal wizard secondo
/// CUSTOMDATA_VIEW_MODE: con "mandatoryOnly" restano solo i campi
/// obbligatori e le sezioni che ne contengono.
/// </summary>
public static class WizardCdata
{
    public static IReadOnlyList<CdataSection> Filter(IReadOnlyList<CdataSection> sections, string? viewMode)
    {
        // Any other mode, including null, returns the sections unchanged. This match ignores case,
        // while Normalize matches "mandatoryOnly" exactly.
        if (!string.Equals(viewMode, "mandatoryOnly", StringComparison.OrdinalIgnoreCase))
            return sections;
        return sections
            .Select(s => s with { Fields = s.Fields.Where(f => f.Mandatory).ToList() })
            .Where(s => s.Fields.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Rifiuta valori di campi che non stanno tra le sezioni visibili: una
    /// richiesta manuale non può persistere campi non presenti nel wizard.
    /// </summary>
    public static void RequireAllowedFields(
        IReadOnlyList<CdataSection> allowedSections, IReadOnlyList<WizardCdataValue>? supplied)
    {
        // A null or empty list passes; there is nothing to check.
        if (supplied is not { Count: > 0 }) return;
        var allowedIds = allowedSections
            .SelectMany(s => s.Fields)
            .Select(f => f.Id)
            .ToHashSet();
        // Pass the sections already filtered by view mode, or hidden fields will be let through.
        if (supplied.Any(v => !allowedIds.Contains(v.FieldId)))
            throw ApiException.Forbidden("Uno o più dati personalizzati non sono visibili all'utente.");
    }
}
