namespace Syrilio.Qvm;

using System.Text.RegularExpressions;

/// <summary>Operazioni QVM per il webservice legacy QappLoader.</summary>
public sealed record QvmCommand(string Area) {
    /// <summary>
    /// The pattern allows an uppercase letter followed by 1 to 19 uppercase letters, digits or
    /// underscores, so 2 to 20 characters in total. The area is put into the query string without
    /// encoding, which this pattern permits.
    /// </summary>
    static readonly Regex AreaPattern = new("^[A-Z][A-Z0-9_]{1,19}$", RegexOptions.Compiled);

    /// <summary>Valida solo la shape identificativa; registry e privilegi sono del legacy.</summary>
    public static bool TryRead(string area, out QvmCommand command) {
        if (AreaPattern.IsMatch(area)) {
            command = new QvmCommand(area);
            return true;
        }
        command = null!;
        return false;
    }

    /// <summary>Valida la richiesta di cambio stato; enumerazione e privilegi sono del legacy.</summary>
    public static bool TryToggle(string area, bool enabled, out QvmCommand command) {
        // The enabled value plays no part in validation. Only the shape of the area name is
        // checked.
        if (AreaPattern.IsMatch(area)) {
            command = new QvmCommand(area);
            return true;
        }
        command = null!;
        return false;
    }
}
