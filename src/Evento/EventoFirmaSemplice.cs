namespace Syrilio.Evento;

/// <summary>Firma semplice di un evento: esito e note. <see cref="OraInizio"/>/<see cref="OraFine"/> in frazioni
/// di giorno (ORA_INIZIO/ORA_FINE).</summary>
public sealed record EventoFirmaSemplice(string Esito, string? Note, double? OraInizio = null, double? OraFine = null);
