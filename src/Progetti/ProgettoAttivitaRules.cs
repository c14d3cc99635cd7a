using Syrilio.Common;

namespace Syrilio.Progetti;

/// <summary>
/// Validazioni attività: tipo e personale obbligatori, ora di fine non minore dell'ora di
/// inizio, ore positive, costo orario non negativo.
/// </summary>
public static class ProgettoAttivitaRules
{
    private const string MsgSenzaTipo = "Per l'attività N.ro {0} non è stato indicato il tipo di attività";
    private const string MsgSenzaDipendente = "Per l'attività N.ro {0} non è stato indicato il personale";
    private const string MsgOraFineMinore = "L'attività N.ro {0} ha l'ora di fine minore dell'ora di inizio";
    private const string MsgOreNonValide = "Per l'attività N.ro {0} non sono state indicate o non sono valide le ore di lavoro";
    private const string MsgCostoNonValido = "Per l'attività N.ro {0} non è stato indicato o non è valido il costo orario";

    public static void Validate(ProgettoAttivitaForm f, int nro)
    {
        // Invariant culture keeps the activity number free of locale formatting.
        var errori = Collect(f, nro.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Every failing field is collected and reported in one exception, not just the first.
        if (errori.Count > 0) throw ApiException.ValidationMany(errori);
    }

    /// <summary>Errori per campo (idTipoAttivita/idDipendente/oraFine/ore/costoOrario), con le
    /// stesse regole di Validate. nro è il numero dell'attività già formattato.</summary>
    public static List<(string Field, string Message)> Collect(ProgettoAttivitaForm f, string nro)
    {
        var errori = new List<(string, string)>();
        // Null and 0 both count as missing. A negative id passes.
        if (f.IdTipoAttivita is null or 0) errori.Add(("idTipoAttivita", string.Format(MsgSenzaTipo, nro)));
        if (f.IdDipendente is null or 0) errori.Add(("idDipendente", string.Format(MsgSenzaDipendente, nro)));
        // The check runs only when both times are set. Equal times are accepted.
        if (f.OraInizio is double oi && f.OraFine is double of && oi > of)
            errori.Add(("oraFine", string.Format(MsgOraFineMinore, nro)));
        // Zero hours are rejected, but a zero hourly cost is accepted.
        if (f.Ore <= 0) errori.Add(("ore", string.Format(MsgOreNonValide, nro)));
        if (f.CostoOrario < 0) errori.Add(("costoOrario", string.Format(MsgCostoNonValido, nro)));
        return errori;
    }
}
