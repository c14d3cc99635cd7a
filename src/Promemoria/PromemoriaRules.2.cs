using Syrilio.Common;
using Syrilio.Config;

namespace Syrilio.Promemoria;

/// Le regole d'autorizzazione e di validazione dei promemoria. Pure, senza IO: il chiamante
/// passa utente e stato.
public static class PromemoriaRules
{
    /// Può modificare chi ha la mansione elevated o l'autore del promemoria
    /// (NGT_UTENTI.ID_UTENTE = ID_UTENTE_INS). Autore 0 mai match (utente orfano).
    public static bool CanModify(int authorUserId, int currentUserId, bool elevated) =>
        elevated || (authorUserId != 0 && authorUserId == currentUserId);

    public static void RequireCanModify(int authorUserId, int currentUserId, bool elevated)
    {
        // Reopening a reminder does not pass through here. It follows CanReopen, which in Eventi
        // depends only on administrator.
        if (!CanModify(authorUserId, currentUserId, elevated))
            throw ApiException.Forbidden("Puoi modificare solo i promemoria inseriti da te");
    }

    /// Riapertura di un promemoria chiuso: negli eventi solo agli amministratori, negli altri
    /// moduli a chi può modificarlo. Un promemoria aperto non si riapre.
    public static bool CanReopen(int kordApp, bool chiuso, int authorUserId, int currentUserId, bool elevated, bool administrator) =>
        CanReopen(kordApp, chiuso, CanModify(authorUserId, currentUserId, elevated), administrator);

    /// <summary>
    /// An open reminder always returns false, whatever the module or the permissions.
    /// </summary>
    public static bool CanReopen(int kordApp, bool chiuso, bool canModify, bool administrator) =>
        chiuso && (kordApp switch
        {
            var k when k == PromemoriaModules.Eventi.KordApp => administrator,
            _ => canModify,
        });

    /// Validazione della form e calcolo degli orari; i nomi dei campi sono i contratti
    /// condivisi con il frontend.
    public static PromemoriaTimes Validate(PromemoriaForm f)
    {
        // The checks run in a fixed order and stop at the first error, so the frontend receives
        // one field at a time.
        if (f.IdTipo <= 0) throw ApiException.Validation("idTipo", "Il tipo è obbligatorio");
        if (string.IsNullOrWhiteSpace(f.Descrizione)) throw ApiException.Validation("descrizione", "La descrizione è obbligatoria");
        if (string.IsNullOrWhiteSpace(f.DataInizio)) throw ApiException.Validation("dataInizio", "La data è obbligatoria");
        // The date is parsed with the invariant culture; any time part is dropped and replaced by
        // the time fractions.
        if (!DateTime.TryParse(f.DataInizio, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            throw ApiException.Validation("dataInizio", "Data non valida");
        return ComputeTimes(d.Date, f.OraInizio, f.OraFine);
    }

    /// L'ora è la frazione di giorno (0.175 -> 04:12), arrotondata al secondo; fuori
    /// dall'intervallo (0, 1) o assente vale 0. Senza ora di fine, la fine è alle 23:59:59
    /// del giorno.
    public static PromemoriaTimes ComputeTimes(DateTime date, double? oraInizio, double? oraFine)
    {
        var day = date.Date;
        // Exactly 0, 1 and anything outside the range become 0, so a missing or out-of-range start
        // time means midnight.
        var oi = oraInizio is > 0 and < 1 ? oraInizio.Value : 0d;
        var of = oraFine is > 0 and < 1 ? oraFine.Value : 0d;
        // 0.5 gives 43200 s, which is 12:00. The rounding to whole seconds happens before the
        // addition.
        var inizio = day.AddSeconds((int)Math.Round(oi * 86400));
        // An end time of 0 is treated as absent, and the end becomes 23:59:59; the returned
        // fraction stays 0. Nothing checks that the end comes after the start.
        var fine = of != 0 ? day.AddSeconds((int)Math.Round(of * 86400)) : new DateTime(day.Year, day.Month, day.Day, 23, 59, 59);
        return new PromemoriaTimes(inizio, oi, fine, of);
    }
}
