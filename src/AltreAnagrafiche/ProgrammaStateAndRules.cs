/*
 * Checks an update to a maintenance program before it is saved and detects whether another user
 * changed it in the meantime. The update is compared with a ProgrammaStoredState holding the
 * persisted values, and with the "Letta" values the form read when it loaded. Each check returns a
 * dictionary of Italian messages keyed by field name, and an empty dictionary means the check
 * passed. Dates are read as yyyy-MM-dd from their first ten characters and times as hh:mm. A SQL
 * fragment builder selects a program's interventions that are not in state 'C'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Persisted values of the program, used as the reference for the locked-field and concurrency
/// checks.
/// </summary>
public sealed record ProgrammaStoredState(
    bool IsFather,
    bool IsAdvance,
    DateTime? DataScadenza,
    bool OpenedIntervento,
    decimal? LastValue);

public static class ProgrammaRules
{
    /// <summary>
    /// These three messages are public so that callers can report the matching conflicts with the
    /// same text.
    /// </summary>
    public const string NextExecutionLockedMessage = "Un intervento è già stato avviato: per modificare questa data è necessario aprire la scheda intervento.";
    public const string NextExecutionMovedMessage = "La prossima esecuzione del programma è stata modificata da un altro utente: ricarica la scheda.";
    public const string LastValueMovedMessage = "L'ultimo valore del programma è stato modificato da un altro utente: ricarica la scheda.";

    /// <summary>
    /// Runs every field rule and collects at most one message per field; lastValue is passed in
    /// separately rather than read from input.
    /// </summary>
    public static Dictionary<string, string> Validate(ProgrammaUpdateInput input, string? dataEntrataFunzione, decimal? lastValue)
    {
        var errors = new Dictionary<string, string>();

        // Keeps the first message for a field, so when two rules target the same key the earlier
        // one in the method wins.
        void Add(string field, string message)
        {
            if (!errors.ContainsKey(field))
            {
                errors[field] = message;
            }
        }

        if (input.IdTipoOperazione <= 0)
        {
            Add("idTipoOperazione", "Indicare il tipo operazione");
        }
        if (string.IsNullOrWhiteSpace(input.Titolo))
        {
            Add("titolo", "Indicare il titolo dell'operazione");
        }
        if (input.IdResponsabile is null or <= 0)
        {
            Add("idResponsabile", "Indicare il responsabile dell'intervento");
        }
        if (input.IdEsecutore is null or <= 0)
        {
            Add("idEsecutore", "Indicare l'esecutore");
        }
        if (input.CostoFisso is { } costo && costo < 0m)
        {
            Add("costoFisso", "Il costo fisso non può essere negativo");
        }

        // ParseDate yields null for unparseable text as well as for empty text, so a malformed
        // date is treated as missing by the required check and skips the comparison with the entry
        // date.
        var dataScadenza = ParseDate(input.DataScadenza);
        var dataEntrata = ParseDate(dataEntrataFunzione);

        if (input.Ripetizione && !input.IsAdvance && dataScadenza is null)
        {
            Add("dataScadenza", "Indicare la data della prossima esecuzione");
        }
        if (dataScadenza is not null && dataEntrata is not null && dataScadenza < dataEntrata)
        {
            Add("dataScadenza", "La prossima esecuzione non può precedere l'entrata in funzione del bene");
        }
        if (input.Ripetizione && !input.RipetizioneContinua)
        {
            var finoA = ParseDate(input.RipetiFinoA);
            if (finoA is null)
            {
                Add("ripetiFinoA", "Indicare la data finale della ripetizione");
            }
        }
        // A null frequency passes; only a present value below one is rejected.
        if (input.Frequenza is < 1)
        {
            Add("frequenza", "La frequenza deve essere maggiore di zero");
        }

        if (input.IsAdvance)
        {
            if (input.IdUm is null or <= 0)
            {
                Add("idUm", "Indicare l'unità di misura del programma avanzato");
            }
            if (input.Valore is null)
            {
                Add("valore", "Indicare il valore del programma avanzato");
            }
            else if (input.Valore <= 0m)
            {
                Add("valore", "Il valore del programma avanzato deve essere maggiore di zero");
            }
            if (lastValue is null)
            {
                Add("lastValue", "Indicare l'ultimo valore del programma avanzato");
            }
            // Only mode 0 needs the date-based recurrence fields; any other mode skips them.
            if (input.Mode == 0)
            {
                if (input.IdTipoAdvFrequenza is null or <= 0)
                {
                    Add("idTipoAdvFrequenza", "Indicare la ricorrenza avanzata");
                }
                if (input.AdvFrequenza is null)
                {
                    Add("advFrequenza", "Indicare il numero della ricorrenza avanzata");
                }
                else if (input.AdvFrequenza < 1)
                {
                    Add("advFrequenza", "La frequenza avanzata deve essere maggiore di zero");
                }
                if (ParseDate(input.LastDate) is null)
                {
                    Add("lastDate", "Indicare l'ultima data del programma avanzato");
                }
            }
        }

        // Passes when either time is blank; fails when a time does not parse or when the end is
        // equal to or earlier than the start.
        if (!IsValidTimeRange(input.OraInizio, input.OraFine))
        {
            Add("oraFine", "L'ora finale deve seguire l'ora iniziale");
        }
        // "is not > 0" matches both null and non-positive counts.
        if (input.NotifyInAdvance && input.NotifyAdvanceDays is not > 0)
        {
            Add("notifyAdvanceDays", "I giorni di anticipo devono essere maggiori di zero");
        }
        if (input.NotifyDelays && input.NotifyDelaysDays is not > 0)
        {
            Add("notifyDelaysDays", "I giorni di ritardo devono essere maggiori di zero");
        }
        // A repeated delay notice also needs NotifyDelays to be on, so it reports an error even
        // when its own day count is valid.
        if (input.NotifyDelaysContinue && (!input.NotifyDelays || input.NotifyDelaysContinueDays is not > 0))
        {
            Add("notifyDelaysContinueDays", "La notifica ripetuta richiede il ritardo e un numero di giorni maggiore di zero");
        }

        // Notifications need both a recipient and a type; the pair check below reports whichever
        // side is missing.
        var anyRecipient = input.NotifyResponsible || input.NotifyExecutor || input.NotifyInsUser || HasOthers(input.NotifyOthers);
        var anyType = input.NotifyInAdvance || input.NotifyDelays || input.NotifyDelaysContinue || input.NotifyOnClose || input.NotifyOnExecution;
        foreach (var pair in ValidateNotificationPair(anyRecipient, anyType))
        {
            Add(pair.Key, pair.Value);
        }

        return errors;
    }

    public static bool LastValueChanged(ProgrammaUpdateInput input)
    {
        // Compares the value the user submitted with the value shown when the form was loaded.
        return input.LastValue != input.LastValueLetta;
    }

    public static bool LastValueMovedMeanwhile(ProgrammaUpdateInput input, ProgrammaStoredState stored)
    {
        // A conflict only when the user edited the value and the stored one no longer matches what
        // was read: read 100, stored now 120, submitted 150 gives true; if the user left it
        // unchanged, no conflict is raised.
        return LastValueChanged(input) && input.LastValueLetta != stored.LastValue;
    }

    public static decimal? EffectiveLastValue(ProgrammaUpdateInput input, ProgrammaStoredState stored)
    {
        // Uses the user's value only if they edited it, otherwise the current stored value.
        return LastValueChanged(input) ? input.LastValue : stored.LastValue;
    }

    public static int? DefaultActor(int? parentDefault)
    {
        // Zero or negative parent defaults become null.
        return parentDefault is > 0 ? parentDefault : null;
    }

    public static Dictionary<string, string> ValidateLockedFields(ProgrammaUpdateInput input, ProgrammaStoredState stored)
    {
        var errors = new Dictionary<string, string>();
        // Only father programs lock the Avanzato flag; assignment here is direct, since each key
        // is set at most once.
        if (stored.IsFather && input.IsAdvance != stored.IsAdvance)
        {
            errors["isAdvance"] = "Il flag Avanzato di un programma padre non può essere modificato";
        }
        if (NextExecutionChanged(input, stored))
        {
            errors["dataScadenza"] = NextExecutionLockedMessage;
        }
        return errors;
    }

    /// <summary>
    /// True when the date differs from storage although the submitted date equals the one read at
    /// load, meaning the stored date was moved by someone else rather than by this user; both sides
    /// null also counts as unchanged by the user.
    /// </summary>
    public static bool NextExecutionMovedMeanwhile(ProgrammaUpdateInput input, ProgrammaStoredState stored)
    {
        if (!NextExecutionChanged(input, stored) || input.DataScadenzaLetta is null)
        {
            return false;
        }

        var requested = ParseDate(input.DataScadenza);
        var expected = ParseDate(input.DataScadenzaLetta);
        if ((requested is null) != (expected is null))
        {
            return false;
        }
        return requested is null || requested.Value == expected!.Value;
    }

    private static bool NextExecutionChanged(ProgrammaUpdateInput input, ProgrammaStoredState stored)
    {
        // The date is locked only for non-repeating programs whose stored state has an opened
        // intervento.
        if (input.Ripetizione || !stored.OpenedIntervento)
        {
            return false;
        }
        var currentDate = ParseDate(input.DataScadenza);
        // Stored values are cut to midnight because ParseDate returns midnight, so a time part
        // alone does not count as a change.
        var storedDate = stored.DataScadenza is null ? (DateTime?)null : stored.DataScadenza.Value.Date;
        if ((currentDate is null) != (storedDate is null))
        {
            return true;
        }
        // Either side null while the other is set counts as changed; two nulls count as unchanged.
        return currentDate is not null && currentDate.Value != storedDate!.Value;
    }

    public static Dictionary<string, string> ValidateNotificationPair(bool anyRecipient, bool anyType)
    {
        var errors = new Dictionary<string, string>();
        if (anyRecipient && !anyType)
        {
            errors["notifiche"] = "Selezionare almeno un tipo di notifica MailSender.";
        }
        if (!anyRecipient && anyType)
        {
            errors["destinatari"] = "Selezionare almeno un destinatario MailSender.";
        }
        return errors;
    }

    public static bool IsValidTimeRange(string? start, string? end)
    {
        if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
        {
            return true;
        }
        // Equal start and end fail because the comparison is strict.
        return TryTime(start, out var startTime) && TryTime(end, out var endTime) && startTime < endTime;
    }

    public static double? TimeFraction(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !TryTime(value, out var time))
        {
            return null;
        }
        // Returns the time as a fraction of a day, so "06:00" becomes 0.25; blank or malformed
        // text gives null.
        return time.TotalDays;
    }

    private static DateTime? ParseDate(string? value)
    {
        // Truncating to ten characters lets timestamps such as "yyyy-MM-ddThh:mm" parse by their
        // date part; null stays null and makes the parse fail.
        var normalized = value is { Length: >= 10 } ? value[..10] : value;
        return DateTime.TryParseExact(
            normalized,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed
            : null;
    }

    private static bool HasOthers(string? value)
    {
        // "N" and "0", after trimming, mean no other recipients.
        return !string.IsNullOrWhiteSpace(value) && value.Trim() is not ("N" or "0");
    }

    private static bool TryTime(string value, out TimeSpan result)
    {
        return TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out result);
    }
}

public static class ProgrammaSql
{
    /// <summary>
    /// Returns only the FROM and WHERE part, correlated to the caller's program alias, which is
    /// inserted verbatim; the caller supplies the SELECT or EXISTS around it.
    /// </summary>
    public static string OpenInterventiOf(string programAlias)
    {
        return $"FROM MAN_TESTATA_OPERAZIONI X WHERE X.ID_PROG_OPERAZIONE={programAlias}.ID_PROG_OPERAZIONE AND X.STATO<>'C'";
    }
}
