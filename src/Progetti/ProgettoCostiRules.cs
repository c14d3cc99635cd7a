/*
 * Checks one project cost form and reports a missing cost type, a quantity of zero or less, or a
 * required but missing article, each as a field/message pair tagged with the cost number. Validate
 * wraps Collect and throws every collected error in one exception, while Collect only returns the
 * list.
 */
using System.Globalization;

namespace Syrilio.Progetti;

public static class ProgettoCostiRules
{
    private const string MsgSenzaTipo = "Il costo N.ro {0} è senza il tipo di costo";
    private const string MsgQtaNonValida = "Il costo N.ro {0} ha una quantità non valida";
    private const string MsgSenzaArticolo = "Il costo N.ro {0} è senza articolo";

    public static void Validate(ProgettoCostoForm f, bool tipoRequiresArticolo, int nro)
    {
        // Invariant formatting keeps the number free of culture separators, so 1234 becomes
        // "1234".
        var errors = Collect(f, tipoRequiresArticolo, nro.ToString(CultureInfo.InvariantCulture));
        if (errors.Count > 0) throw Syrilio.Common.ApiException.ValidationMany(errors);
    }

    /// Collect-all helper (no-throw).
    public static List<(string Field, string Message)> Collect(ProgettoCostoForm f, bool tipoRequiresArticolo, string nro)
    {
        // Example: IdTipoCosto 0 and Qta 0 with no article required gives two entries, idTipoCosto
        // then qta, in that order.
        var errors = new List<(string, string)>();
        if (f.IdTipoCosto is null or 0) errors.Add(("idTipoCosto", string.Format(MsgSenzaTipo, nro)));
        if (f.Qta <= 0m) errors.Add(("qta", string.Format(MsgQtaNonValida, nro)));
        if (tipoRequiresArticolo && f.IdArticolo is null or 0)
            errors.Add(("idArticolo", string.Format(MsgSenzaArticolo, nro)));
        return errors;
    }
}
