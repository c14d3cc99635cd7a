namespace Syrilio.Calendar;

/// <summary>
/// Each method fixes the order of its values. Reordering arguments changes every etag, so clients
/// holding an old etag would see a conflict. A null value and 0 or an empty string give different
/// etags.
/// </summary>
public static class ImpegnoEtags
{
    /// <summary>Disposizione di evento: date e orari previsti + data effettiva.</summary>
    public static string EventiDisp(
        DateTime? dataPrevista, double? oraPrevista, double? orarioFine,
        DateTime? dataEffettiva) =>
        ImpegnoEtag.Of(dataPrevista, oraPrevista, orarioFine, dataEffettiva);

    /// <summary>Promemoria (validita_notifiche): data/ora da-a e chiusura.</summary>
    public static string Promemoria(
        DateTime? dataInizio, DateTime? dataFine,
        double? orarioInizio, double? orarioFine, DateTime? dataChiusura) =>
        ImpegnoEtag.Of(dataInizio, dataFine, orarioInizio, orarioFine, dataChiusura);

    /// <summary>Memo personale (promemoria QAPP): periodo + opzioni.</summary>
    public static string Memo(
        DateTime? dataInizio, DateTime? dataFine,
        int? optionsDisp, string? recurrenceRule) =>
        ImpegnoEtag.Of(dataInizio, dataFine, optionsDisp, recurrenceRule);

    /// <summary>Attività programmata del programma di ottimizzazione.</summary>
    public static string PrgAttivita(
        DateTime? dataAttivita, double? oraInizio, double? oraFine,
        string? programmata) =>
        ImpegnoEtag.Of(dataAttivita, oraInizio, oraFine, programmata);
}
