namespace Syrilio.Evento;

/// Snapshot dei campi editabili dell'anagrafica evento (diff + conflict detection).
public sealed record EventoForm(
    string Titolo, DateTime? DataEvento, string? DescrizioneHtml, int? IdAmbito, int? IdTipologia,
    int? IdUtenteResp, int? IdDipAvvio, string? SnapshotHash, string? Nro = null, decimal? CostoFisso = null)
{
    /// Stato caricato dal DB: portato dentro il form così la diff dei campi di
    /// riepilogo (ordine, stato, chiusura) confronta col dato attuale.
    public EventoForm? Loaded { get; init; }
}
