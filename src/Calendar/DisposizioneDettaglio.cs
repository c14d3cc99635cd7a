namespace Syrilio.Calendar;

/// <summary>Dati visuali del popup di dettaglio del Calendario.</summary>
public sealed record DisposizioneDettaglio(
    long IdAttivita,
    long IdEvento,
    string? Rif,
    string? RifNumero,
    string? Titolo,
    string ClasseAmbito,
    string? TipoDisposizione,
    string? DescrizioneDisposizione,
    string? Descrizione,
    string? Riferimenti,
    string? Responsabile,
    string? Esecutore,
    string? Tipologia,
    string? Stato,
    DateTime? DataInizio,
    DateTime? DataFine,
    bool Chiusa,
    bool DescrizioneIsHtml = false);
