/*
 * Checks one project revenue line. Collect returns field/message pairs for a missing revenue type
 * and, when the caller says that type needs one, for a missing article; Validate throws all of
 * them together as one validation exception. Null and zero ids both count as missing.
 */
using System.Globalization;
using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Regole di validazione dei ricavi del progetto, condivise fra inserimento e modifica.
/// </summary>
public static class ProgettoRicaviRules
{
    private const string MsgSenzaTipo = "Il ricavo N.ro {0} è senza il tipo di ricavo";
    private const string MsgSenzaArticolo = "Il ricavo N.ro {0} è senza articolo";

    /// <param name="nro">Numero di riga usato nei messaggi.</param>
    public static void Validate(ProgettoRicavoForm f, bool tipoRequiresArticolo, int nro)
    {
        // Formatting with the invariant culture keeps the row number in messages independent of
        // the server locale.
        var errors = Collect(f, tipoRequiresArticolo, nro.ToString(CultureInfo.InvariantCulture));
        if (errors.Count > 0)
        {
            throw ApiException.ValidationMany(errors);
        }
    }

    public static List<(string Field, string Message)> Collect(ProgettoRicavoForm f, bool tipoRequiresArticolo, string nro)
    {
        var errors = new List<(string Field, string Message)>();
        if (!f.IdTipoRicavo.HasValue || f.IdTipoRicavo.Value == 0)
        {
            errors.Add(("idTipoRicavo", string.Format(MsgSenzaTipo, nro)));
        }

        // For example, type 5 with a null article gives only the idArticolo error, and only when
        // tipoRequiresArticolo is true.
        if (tipoRequiresArticolo && (!f.IdArticolo.HasValue || f.IdArticolo.Value == 0))
        {
            errors.Add(("idArticolo", string.Format(MsgSenzaArticolo, nro)));
        }

        return errors;
    }
}
