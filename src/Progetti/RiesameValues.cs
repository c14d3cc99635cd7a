namespace Syrilio.Progetti;

/// <summary>Colonne scrivibili di PROGETTO_RIESAME. Niente RIESAME_NRO (posizionale) né utente/timestamp (trigger).</summary>
public sealed record RiesameValues(
    string? Riferimenti,
    string DescrDomanda,
    int? IdTipoEsito,
    string? Note);
