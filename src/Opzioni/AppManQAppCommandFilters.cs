using Syrilio.QappCommands.Domain;

namespace Syrilio.Opzioni;

/// <summary>The event classes the «App. Manager» command editor proposes, with the hidden classes
/// removed from them.</summary>
public static class AppManQAppCommandFilters
{
    /// <summary>The id-0 entry of the class picker - every event.</summary>
    public static readonly AppManQAppFilterChoice TuttiGliEventi = new(0, "Tutti gli Eventi", true, false);

    /// <summary>The base classes, for «Attività di base».</summary>
    public static readonly IReadOnlyList<AppManQAppFilterChoice> TipiBase =
    [
        new(1, "Infrastruttura", true, false), new(2, "Strumento", true, false), new(3, "Scadenzario", true, false), new(4, "Rischi", true, false),
        new(5, "DPI", true, false), new(6, "Titoli formativi", true, false), new(7, "Sostanze chimiche", true, false), new(9, "Sorveglianza sanitaria", true, false),
    ];

    /// <summary>Drops every hidden class, except one a stored filter already names - so a command
    /// created back when its class was visible keeps offering it.</summary>
    public static IReadOnlyList<AppManQAppFilterChoice> NameableClasses(
        IEnumerable<AppManQAppFilterChoice> classes, IEnumerable<string> storedEventFilters)
    {
        // A filter FilterIds cannot read (null) names no class. The set removes ids repeated
        // across filters.
        var stored = storedEventFilters
            .SelectMany(filter => QappTaRules.FilterIds(filter) ?? [])
            .ToHashSet();
        // Visible classes are always kept, and the input order is preserved.
        return classes.Where(choice => !choice.Hidden || stored.Contains(choice.Id)).ToList();
    }
}
