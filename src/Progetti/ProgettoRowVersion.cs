using System.Diagnostics.CodeAnalysis;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Verifica di ownership e di concorrenza sulla riga del progetto.
/// </summary>
public static class ProgettoRowVersion
{
    /// <summary>
    /// These members only forward to RowVersion. The one project rule is in EnsureOwned: a row
    /// without ID_PROGETTO reads as -1, so it never matches a positive project id.
    /// </summary>
    public static string Of(IDictionary<string, object?> row, IReadOnlyList<string> columns)
        => RowVersion.Of(row, columns);

    /// <summary>
    /// Verifica che la riga esista e sia del progetto indicato.
    /// Se <paramref name="idProgetto"/> non è valorizzato il controllo di ownership è saltato.
    /// </summary>
    public static IDictionary<string, object?> EnsureOwned(
        string? expected, [NotNull] IDictionary<string, object?>? current, int? idProgetto,
        string notFoundMessage, string deletedMessage)
        => RowVersion.EnsureOwned(
            expected, current,
            idProgetto is { } p ? row => Cols.IntOr(row, "ID_PROGETTO", -1) == p : null,
            notFoundMessage, deletedMessage);

    /// <summary>
    /// Compares expected with the fingerprint of current over columns. The same column list as Of
    /// must be used, or the fingerprints differ.
    /// </summary>
    public static void Ensure(
        string? expected, IDictionary<string, object?> current, IReadOnlyList<string> columns,
        string modifiedMessage, string deletedMessage)
        => RowVersion.Ensure(expected, current, columns, modifiedMessage, deletedMessage);
}
