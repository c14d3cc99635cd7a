using System;
using System.Collections.Generic;
using System.Globalization;

namespace Syrilio.Evento;

/// <summary>
/// Check on the disposizioni rows before they are saved: every rule that fails yields a message
/// for its row, so nothing has to be saved to find out what is missing.
///
/// Rules:
///
/// - <c>open</c>: <c>id_tipo_attivita</c> required; <c>descr</c> required; <c>data_prevista</c>
///   required and ≥ evento.data; <c>id_resp_attivita</c> (esecutore) required; <c>ore &gt; 0</c>; both
///   <c>ora_prevista</c> and <c>orario_fine</c> required; <c>orario_fine ≥ ora_prevista</c>;
///   durata + ora_inizio &lt; mezzanotte; un tipo di notifica se ci sono destinatari e
///   viceversa.
/// - not <c>open</c>, normal and no esito → "specificare l'esito della disposizione".
/// </summary>
public static class DisposizioniValidator
{
    /// <summary>
    /// These texts also serve as the keys of FieldOf, so each must stay distinct. Two equal texts
    /// would end up sharing one field.
    /// </summary>
    public const string TipoMancante = "è priva del tipo disposizione";
    public const string DescrMancante = "è priva della descrizione";
    public const string DataMancante = "è priva della data di attuazione prevista";
    public const string EsecutoreMancante = "è priva dell'indicazione dell'esecutore";
    public const string OreZero = "le ore non possono essere zero";
    public const string DataMinoreEvento = "ha la data di attuazione prevista minore di quella dell'evento";
    public const string OraInizioMancante = "impostare l'ora di inizio";
    public const string OraFineMancante = "impostare l'ora di fine";
    public const string OrarioFineMinore = "l'ora di fine deve essere maggiore dell'ora di inizio";
    public const string DurataOltreMezzanotte = "la durata sommata all'ora di inizio supera la mezzanotte";
    public const string EsitoMancante = "specificare l'esito della disposizione";
    public const string TipoNotificaMancante = "sono stati specificati il destinatari delle notifiche ma non un tipo di notifica";
    public const string DestinatariNotificaMancanti = "è stato specificato almeno un tipo di notifica ma non sono stati specificati il destinatari";

    /// <summary>
    /// Return one issue string per <em>row</em> that fails a rule, in the form
    /// <c>"La disposizione n.{numero}: {profilo}; {profilo}"</c>.
    /// </summary>
    public static List<string> Validate(IReadOnlyList<DisposizioneToValidate> rows, DateTime? eventDate)
        => ValidateWithFields(rows, eventDate).Errors;

    /// <summary>
    /// Like <see cref="Validate"/> plus the field-level attribution: each row-level problem also
    /// resolves to the <see cref="RowFieldProblem"/>s it stems from — one per offending field of
    /// that row, deduplicated. The error set in <see cref="RowSetValidation.Errors"/> is identical
    /// to <see cref="Validate"/>'s.
    /// </summary>
    public static RowSetValidation ValidateWithFields(IReadOnlyList<DisposizioneToValidate> rows, DateTime? eventDate)
    {
        var errors = new List<string>();
        var fieldProblems = new List<RowFieldProblem>();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var rowErrors = new List<string>();
            // Closed rows skip all of these checks. Among them, only normal ones must have an
            // esito.
            if (r.IsOpen)
            {
                if (r.IdTipoAttivita <= 0) rowErrors.Add(TipoMancante);
                if (!r.HasDescr) rowErrors.Add(DescrMancante);
                if (r.DataPrevista == null) rowErrors.Add(DataMancante);
                if (r.IdRespAttivita <= 0) rowErrors.Add(EsecutoreMancante);
                if (r.Ore <= 0) rowErrors.Add(OreZero);
                // Only the calendar dates are compared, and the time of day is ignored. Without an
                // event date this check is skipped.
                if (r.DataPrevista is { } data && eventDate is { } evDate && data.Date < evDate.Date)
                    rowErrors.Add(DataMinoreEvento);

                // A zero start or end counts as missing, the same as null.
                var oraIniOk = r.OraPrevista is > 0;
                var oraFinOk = r.OrarioFine is > 0;
                if (!oraIniOk) rowErrors.Add(OraInizioMancante);
                if (!oraFinOk) rowErrors.Add(OraFineMancante);
                // This is compared only when both times are set, so a missing time is not also
                // reported as out of order. Equal start and end pass.
                if (oraIniOk && oraFinOk && r.OraPrevista > r.OrarioFine)
                    rowErrors.Add(OrarioFineMinore);
                // OraPrevista is a fraction of a day, so hours are divided by 24 to match. For
                // example, start 0.75 (18:00) plus 6 hours gives 0.75 + 0.25 = 1.0, which is
                // flagged. A duration ending exactly at midnight is rejected too.
                if (r.Ore > 0 && r.OraPrevista is { } ini && ini + r.Ore / 24.0 >= 1.0)
                    rowErrors.Add(DurataOltreMezzanotte);
                // Recipients and notification types must be given together. Each missing side has
                // its own message.
                if (r.AnyRecipient && !r.AnyType) rowErrors.Add(TipoNotificaMancante);
                if (!r.AnyRecipient && r.AnyType) rowErrors.Add(DestinatariNotificaMancanti);
            }
            else if (r.IsNormal && !r.HasEsito)
            {
                rowErrors.Add(EsitoMancante);
            }

            if (rowErrors.Count > 0)
            {
                // When a row has no positive Numero, its 1-based position in the list is shown
                // instead.
                var numero = r.Numero > 0 ? r.Numero : i + 1;
                errors.Add(string.Create(CultureInfo.InvariantCulture, $"La disposizione n.{numero}: {string.Join("; ", rowErrors)}"));
                foreach (var profilo in rowErrors)
                {
                    // FieldOf is indexed directly, so every message added to rowErrors needs an
                    // entry there or this throws. The row index is the 0-based position, not the
                    // displayed numero.
                    var problem = new RowFieldProblem(i, FieldOf[profilo]);
                    if (!fieldProblems.Contains(problem)) fieldProblems.Add(problem);
                }
            }
        }

        return new RowSetValidation(errors, fieldProblems);
    }

    /// <summary>
    /// Validate the dates of the following disposizioni: one error per date earlier than the
    /// event date, worded like the <see cref="Validate"/> rows. Without an event date nothing is
    /// reported.
    /// </summary>
    public static List<string> ValidateNextDispositionDates(IReadOnlyList<DateTime?> dates, DateTime? eventDate)
    {
        var errors = new List<string>();
        // Without an event date there is nothing to compare against, so the list stays empty.
        if (eventDate is not { } evDate) return errors;
        for (var i = 0; i < dates.Count; i++)
        {
            if (dates[i] is { } data && data.Date < evDate.Date)
                errors.Add($"La disposizione n.{i + 1}: {DataMinoreEvento}");
        }
        return errors;
    }

    /// <summary>
    /// Profilo → name of the field it is attributed to.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FieldOf = new Dictionary<string, string>
    {
        [TipoMancante] = "idTipoAttivita",
        [DescrMancante] = "descr",
        [DataMancante] = "dataPrevista",
        [EsecutoreMancante] = "idRespAttivita",
        [OreZero] = "ore",
        [DataMinoreEvento] = "dataPrevista",
        [OraInizioMancante] = "oraPrevista",
        [OraFineMancante] = "orarioFine",
        [OrarioFineMinore] = "orarioFine",
        [DurataOltreMezzanotte] = "ore",
        [EsitoMancante] = "esito",
        [TipoNotificaMancante] = "notifyTypes",
        [DestinatariNotificaMancanti] = "notifyRecipients",
    };
}
