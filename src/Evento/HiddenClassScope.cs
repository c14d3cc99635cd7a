using System.Globalization;
using System.Text.RegularExpressions;

namespace Syrilio.Evento;

// Hidden event classes: every 404 is identical; no handler may signal otherwise.
// A plain delegate-based gate (no db back-reference).
public static class HiddenClassScope {
  /// <summary>
  /// Matches templates whose first segment after the prefix is the id, with or without a
  /// constraint, e.g. "api/eventi/{id:int}/note" but not "api/eventi/{idx}".
  /// </summary>
  private static readonly Regex EventoIdRoute = new(
      @"^api/eventi/\{id(:[^}]*)?\}(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static readonly Regex ModelloIdRoute = new(
      @"^api/modelli/\{id(:[^}]*)?\}(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  // Throw the fixed 404 when `id` names a hidden event or is not numeric. A null
  // id falls through to the handler's own validation.
  public static void Require(object? id, Func<int, bool> isHidden, string notFoundMessage) {
    if (id is null) return;
    // A non-numeric id gets the same fixed 404 as a hidden one, so malformed input reveals nothing
    // extra.
    if (!int.TryParse(Convert.ToString(id, CultureInfo.InvariantCulture), NumberStyles.Integer,
                      CultureInfo.InvariantCulture, out var n)) throw Syrilio.Common.ApiException.NotFound(notFoundMessage);
    if (isHidden(n)) throw Syrilio.Common.ApiException.NotFound(notFoundMessage);
  }

  /// <summary>
  /// A null template, as on conventional routes, never counts as an id route.
  /// </summary>
  public static bool IsEventoIdRoute(string? template) => template is not null && EventoIdRoute.IsMatch(template);
  public static bool IsModelloIdRoute(string? template) => template is not null && ModelloIdRoute.IsMatch(template);
}
