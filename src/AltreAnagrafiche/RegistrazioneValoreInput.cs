namespace Syrilio.AltreAnagrafiche;

/// <summary>
/// Body della registrazione di un valore.
/// Data e' serializzata come string.
/// </summary>
public sealed record RegistrazioneValoreInput(
    int IdUm,
    string Data,
    decimal? Valore,
    string? Note);
