using System.Text.RegularExpressions;

namespace Syrilio.Auth;

// Maps a route template addressing a single record by id to the module that gates it
public static class RecordOpenScope
{
    /// <summary>
    /// Matches api/&lt;prefix&gt;/{id} or {id:constraint}, then end or a slash. Example:
    /// api/eventi/{id:int}/note matches.
    /// </summary>
    private static Regex Shape(string prefix) =>
        new("^api/" + prefix + @"/\{id(:[^}]*)?\}(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The first matching shape wins; null when none match.
    /// </summary>
    public static int? KordFor(string? template)
    {
        if (template == null) return null;
        foreach (var (pattern, kord) in Shapes)
        {
            if (pattern.IsMatch(template)) return kord;
        }
        return null;
    }

    private static readonly (Regex Pattern, int Kord)[] Shapes =
    {
        (Shape("clifor"), 5),
        (Shape("personale"), 7),
        (Shape("eventi"), 14)
    };
}
