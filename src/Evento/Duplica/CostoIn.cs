namespace Syrilio.Evento.Duplica;

/// <summary>
/// Costo da applicare su un evento.
/// </summary>
public sealed record CostoIn(
    /// <summary>FK tipologia costo.</summary>
    int? IdTipoCosto,
    /// <summary>Ore del costo.</summary>
    decimal Ore,
    // Prezzo del costo.
    decimal Prezzo,
    // Nota libera per il costo.
    string? Note);
